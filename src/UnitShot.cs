/*
 * Records one shot for a unit; WindowEnd is the shot time plus ShotLengthMs milliseconds.
 */
namespace Seismic.Files;

public sealed class UnitShot
{
	public DateTime ShotDateTime { get; set; }
	public uint ShotId { get; set; }
	public ulong ShotLengthMs { get; set; }
	public DateTime WindowEnd => ShotDateTime.AddMilliseconds(ShotLengthMs);
	public UnitLocation Location { get; set; } = new();
}
