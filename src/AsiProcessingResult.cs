/*
 * Collects the processor's output, with units kept in one list that is searched linearly by ID.
 */
namespace Seismic.Files;

public sealed class AsiProcessingResult
{
	public List<UnitShotAssignment> Units { get; } = [];
	public List<SifShotWindow> SifShots { get; } = [];

	public UnitShotAssignment GetOrAddUnit(uint unitId, bool isSource)
	{
		foreach (UnitShotAssignment unit in Units)
		{
			if (unit.UnitId == unitId)
			{
				return unit;
			}
		}

		// isSource is applied only on creation; a unit that already exists keeps its first flag.
		UnitShotAssignment created = new()
		{
			UnitId = unitId,
			IsSource = isSource
		};
		Units.Add(created);
		return created;
	}
}
