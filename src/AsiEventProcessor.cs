/*
 * Turns parsed ASI shots into per-unit shot assignments and source-event windows. Process walks
 * the shots in order and pairs each Start with the next End to get a duration. It passes every
 * resulting event to ProcessEvent. Receiver events are split into runs of consecutive active
 * receivers that share a unit ID, and each run is merged into one UnitLocation and recorded
 * through AddShot. Source events go to ProcessSifEvent, which also records a window. All output
 * accumulates in one AsiProcessingResult.
 */
namespace Seismic.Files;

public sealed class AsiEventProcessor
{
	public const double LatSecondsFactor = 1.50874257088;
	public const double LonSecondsFactor = 3.01748514176;

	/// <summary>
	/// Receiver locations on the same line and Station2 count as duplicates only when both
	/// coordinates differ by strictly less than this, so a value of zero or below makes every such
	/// location new.
	/// </summary>
	private readonly double _gpsToleranceDegrees;

	public AsiEventProcessor(double gpsToleranceDegrees) => _gpsToleranceDegrees = gpsToleranceDegrees;

	/// <summary>
	/// A raw value is multiplied by the factor and then divided by 3600 and by 10000, so a raw
	/// latitude of 36,000,000 gives exactly LatSecondsFactor degrees.
	/// </summary>
	public static double ToDegreesLat(int seismicSourceLat) => seismicSourceLat * LatSecondsFactor / 3600.0 / 10000.0;
	public static double ToDegreesLon(int seismicSourceLon) => seismicSourceLon * LonSecondsFactor / 3600.0 / 10000.0;

	public AsiProcessingResult Process(IReadOnlyList<AsiShot> shots)
	{
		if (shots == null) throw new ArgumentNullException(nameof(shots));

		AsiProcessingResult result = new();
		// Holds the latest Start that has not been closed yet; any End or single-shot event clears
		// it, and a second Start replaces the first.
		AsiShot? pendingStart = null;

		foreach (AsiShot shot in shots)
		{
			if (shot == null)
			{
				continue;
			}

			if (shot.Ignored)
			{
				continue;
			}

			switch (shot.EventType)
			{
				case AsiEventType.Start:
					pendingStart = shot;
					break;
				case AsiEventType.End:
					if (pendingStart != null)
					{
						// The duration is the gap in milliseconds, so 12:00:00.000 to 12:00:05.500
						// gives 5500; the cast drops any fraction, and a zero or negative gap, or
						// an End with no Start, records nothing.
						double duration = (shot.GetShotDateTime() - pendingStart.GetShotDateTime()).TotalMilliseconds;
						if (duration > 0)
						{
							// The event is recorded under the Start shot, so its receivers, time
							// and position are the ones used.
							ProcessEvent(result, pendingStart, (ulong)duration);
						}
					}
					pendingStart = null;
					break;
				case AsiEventType.Regular:
				case AsiEventType.NonRegularAcquisition:
				case AsiEventType.SourceEvent:
					ProcessEvent(result, shot, shot.RecordLength);
					pendingStart = null;
					break;
			}
		}
		return result;
	}

	private void ProcessEvent(AsiProcessingResult result, AsiShot shot, ulong recordLengthMs)
	{
		// A length of zero falls back to the shot's own RecordLength, which may itself be zero.
		if (recordLengthMs == 0)
		{
			recordLengthMs = shot.RecordLength;
		}

		if (shot.EventType == AsiEventType.SourceEvent)
		{
			ProcessSifEvent(result, shot, recordLengthMs);
			return;
		}

		uint currentUnitId = 0;
		UnitLocation? location = null;
		// Null and inactive receivers are removed first, so run boundaries and the last-item check
		// see only active ones; with no active receivers nothing is recorded.
		List<AsiShotReceiver> activeReceivers = new(shot.Receivers.Count);

		foreach (AsiShotReceiver receiver in shot.Receivers)
		{
			if (receiver != null && receiver.IsActive)
			{
				activeReceivers.Add(receiver);
			}
		}
		for (int i = 0; i < activeReceivers.Count; i++)
		{
			AsiShotReceiver currentReceiver = activeReceivers[i];
			UnitLocation receiverLocation = MakeLocation(currentReceiver);

			// The first receiver opens a run and is skipped only when more follow, so a lone
			// receiver falls through and is recorded.
			if (location == null)
			{
				currentUnitId = currentReceiver.UnitId;
				location = receiverLocation;
				if (i < activeReceivers.Count - 1)
				{
					continue;
				}
			}

			bool isLast = i == activeReceivers.Count - 1;

			// With units 7, 7, 9 the first two merge into one shot for unit 7 and the third is
			// recorded for unit 9; a unit that reappears after another unit gets a second
			// UnitShot.
			if (currentReceiver.UnitId == currentUnitId)
			{
				MergeStation(location, currentReceiver, receiverLocation);
				if (isLast)
				{
					AddShot(result, currentUnitId, location, shot, recordLengthMs, isSource: false);
				}
			}
			else
			{
				AddShot(result, currentUnitId, location, shot, recordLengthMs, isSource: false);
				currentUnitId = currentReceiver.UnitId;
				location = receiverLocation;
				if (isLast)
				{
					AddShot(result, currentUnitId, location, shot, recordLengthMs, isSource: false);
				}
			}
		}
	}

	private void ProcessSifEvent(AsiProcessingResult result, AsiShot shot, ulong recordLengthMs)
	{
		UnitLocation location = new()
		{
			Line = shot.Line,
			Station2 = shot.Station,
			Lat = ToDegreesLat(shot.Lat),
			Lon = ToDegreesLon(shot.Lon)
		};

		DateTime realShotDateTime = shot.GetShotDateTime();
		// Source shots are filed under SourceType as the unit ID, in the same Units list as
		// receiver units.
		AddShot(result, shot.SourceType, location, shot, recordLengthMs, isSource: true);

		// Removes the whole fraction of a second, so 12:00:05.750250 gives a window from 12:00:03
		// to 12:00:07.
		DateTime sharp = realShotDateTime.AddTicks(-(realShotDateTime.Ticks % TimeSpan.TicksPerSecond));
		result.SifShots.Add(new SifShotWindow
		{
			RealShotDateTime = realShotDateTime,
			WindowStart = sharp.AddSeconds(-2),
			WindowEnd = sharp.AddSeconds(2),
			Location = location,
			SourceId = shot.SourceType,
			ProfileId = (uint)shot.ProfileId,
			FileNumber = shot.FileNumber
		});
	}

	private void AddShot(AsiProcessingResult result, uint unitId, UnitLocation? location, AsiShot shot, ulong recordLengthMs, bool isSource)
	{
		if (location == null)
		{
			return;
		}

		// Every call appends a UnitShot, but the location joins the unit's Locations only when
		// AddLocationIfNew finds no match.
		UnitShotAssignment unit = result.GetOrAddUnit(unitId, isSource);
		AddLocationIfNew(unit, location);
		unit.Shots.Add(new UnitShot
		{
			ShotDateTime = shot.GetShotDateTime(),
			ShotId = shot.ShotId,
			ShotLengthMs = recordLengthMs,
			Location = location
		});
	}

	private void AddLocationIfNew(UnitShotAssignment unit, UnitLocation location)
	{
		foreach (UnitLocation existing in unit.Locations)
		{
			// Locations match on Line and Station2 alone; Station1 and Station3 are not compared.
			if (existing.Line != location.Line || existing.Station2 != location.Station2)
			{
				continue;
			}

			// For source units a match on line and station is enough; receiver units also need
			// both coordinates within tolerance.
			if (unit.IsSource)
			{
				return;
			}

			if (Math.Abs(existing.Lat - location.Lat) < _gpsToleranceDegrees &&
				Math.Abs(existing.Lon - location.Lon) < _gpsToleranceDegrees)
			{
				return;
			}
		}

		unit.Locations.Add(location);
	}

	/// <summary>
	/// DacStation 1, 2 or 3 chooses the station field that gets the receiver's station; any other
	/// value leaves all three at zero.
	/// </summary>
	private static UnitLocation MakeLocation(AsiShotReceiver receiver) => new()
	{
		Line = receiver.Line,
		Station1 = receiver.DacStation == 1 ? receiver.Station : 0U,
		Station2 = receiver.DacStation == 2 ? receiver.Station : 0U,
		Station3 = receiver.DacStation == 3 ? receiver.Station : 0U,
		Lat = ToDegreesLat(receiver.Lat),
		Lon = ToDegreesLon(receiver.Lon)
	};

	private static void MergeStation(UnitLocation location, AsiShotReceiver receiver, UnitLocation receiverLocation)
	{
		// Only a DacStation 2 receiver supplies the line and coordinates, while any nonzero
		// station overwrites. A DacStation 1 receiver at 101 followed by a DacStation 2 receiver
		// at 102 gives Station1 101, Station2 102 and the second receiver's position.
		if (receiver.DacStation == 2)
		{
			location.Line = receiverLocation.Line;
			location.Lat = receiverLocation.Lat;
			location.Lon = receiverLocation.Lon;
		}

		if (receiverLocation.Station1 != 0)
			location.Station1 = receiverLocation.Station1;

		if (receiverLocation.Station2 != 0)
			location.Station2 = receiverLocation.Station2;

		if (receiverLocation.Station3 != 0)
			location.Station3 = receiverLocation.Station3;
	}
}
