/*
 * Holds one receiver record of a shot; any nonzero Active word counts as active, and DacStation
 * chooses the station field in AsiEventProcessor.MakeLocation.
 */
namespace Seismic.Files;

public sealed class AsiShotReceiver
{
	public uint Line { get; set; }
	public uint Station { get; set; }
	public uint Active { get; set; }
	public uint UnitId { get; set; }
	public uint DacStation { get; set; }
	public uint ReceiverType { get; set; }
	public int Lat { get; set; }
	public int Lon { get; set; }

	public bool IsActive => Active != 0;
}
