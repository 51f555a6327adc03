/*
 * Groups one unit's distinct locations with every shot recorded for it.
 */
namespace Seismic.Files;

public sealed class UnitShotAssignment
{
	public uint UnitId { get; set; }
	public bool IsSource { get; set; }
	public List<UnitLocation> Locations { get; } = [];
	public List<UnitShot> Shots { get; } = [];
}
