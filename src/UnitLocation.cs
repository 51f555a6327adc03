/*
 * Holds a line, three station slots and coordinates in degrees; IsEmpty ignores Station1 and
 * Station3.
 */
namespace Seismic.Files;

public sealed class UnitLocation
{
	public uint Line { get; set; }
	public uint Station1 { get; set; }
	public uint Station2 { get; set; }
	public uint Station3 { get; set; }
	public double Lat { get; set; }
	public double Lon { get; set; }

	public bool IsEmpty => Line == 0U && Station2 == 0U && Lat == 0 && Lon == 0;
}
