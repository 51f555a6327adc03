/*
 * Describes one source event: its exact time, a window two seconds either side of the whole
 * second, and its position.
 */
namespace Seismic.Files;

public sealed class SifShotWindow
{
	public DateTime RealShotDateTime { get; set; }
	public DateTime WindowStart { get; set; }
	public DateTime WindowEnd { get; set; }
	public uint SourceId { get; set; }
	public uint ProfileId { get; set; }
	public uint FileNumber { get; set; }
	public UnitLocation Location { get; set; } = new();
}
