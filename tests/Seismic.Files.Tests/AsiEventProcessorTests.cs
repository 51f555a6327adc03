/*
 * Tests AsiEventProcessor.Process with a GPS tolerance of 0.001 on shots built by the Shot and
 * Receiver helpers. The cases are: runs of receivers grouped into units with one shot each, source
 * events turned into source units with SIF windows, and locations within the tolerance skipped.
 */
namespace Seismic.Files.Tests;

public sealed class AsiEventProcessorTests
{
    private static readonly DateTime ShotTime = new(2026, 3, 1, 12, 0, 5);

    [Fact]
    public void EachRunOfReceiversGivesItsUnitOneShot()
    {
        // Unit 1's three receivers are consecutive. The unit-9 receiver, left inactive with no
        // coordinates, separates them from unit 2 and is expected to produce no unit.
        AsiShot regular = Shot(AsiEventType.Regular, ShotTime,
            Receiver(1, 1, 11, lat: 100), Receiver(1, 2, 12, lat: 300), Receiver(1, 3, 13, lat: 500),
            new AsiShotReceiver { UnitId = 9, DacStation = 2, Station = 90 },
            Receiver(2, 2, 21, lat: 700));
        AsiShot start = Shot(AsiEventType.Start, ShotTime.AddSeconds(10), Receiver(3, 2, 31, lat: 0));
        // The End event 2.5 s after Start is expected to give the Start shot 2500 ms, while the
        // regular shot keeps its RecordLength of 2000 ms.
        AsiShot end = Shot(AsiEventType.End, ShotTime.AddSeconds(12.5));

        AsiProcessingResult result = new AsiEventProcessor(0.001).Process([regular, start, end]);

        Assert.Equal([1u, 2u, 3u], result.Units.Select(unit => unit.UnitId));
        UnitLocation merged = Assert.Single(result.Units[0].Shots).Location;
        // The station-2 receiver gives the line and coordinates; each receiver gives its station.
        Assert.Equal((6u, 11u, 12u, 13u, AsiEventProcessor.ToDegreesLat(300)), (merged.Line, merged.Station1, merged.Station2, merged.Station3, merged.Lat));
        Assert.Equal((21u, 2000ul), (result.Units[1].Locations[0].Station2, result.Units[1].Shots[0].ShotLengthMs));
        Assert.Equal((ShotTime.AddSeconds(10), 2500ul), (result.Units[2].Shots[0].ShotDateTime, result.Units[2].Shots[0].ShotLengthMs));
    }

    [Fact]
    public void SourceEventsGiveSourceUnitsAndWholeSecondWindows()
    {
        // 7_502_500 ticks is 0.75025 s past 12:00:05; the expected window runs from 2 s before to
        // 2 s after that whole second.
        AsiShot source = Shot(AsiEventType.SourceEvent, ShotTime.AddTicks(7_502_500));

        AsiProcessingResult result = new AsiEventProcessor(0.001).Process([source]);

        Assert.Equal((40u, true), (result.Units[0].UnitId, result.Units[0].IsSource));
        SifShotWindow window = Assert.Single(result.SifShots);
        Assert.Equal((ShotTime.AddTicks(7_502_500), ShotTime.AddSeconds(-2), ShotTime.AddSeconds(2)), (window.RealShotDateTime, window.WindowStart, window.WindowEnd));
        Assert.Equal((40u, 10u, 101u), (window.SourceId, window.Location.Line, window.Location.Station2));
    }

    [Fact]
    public void LocationsWithinTheGpsToleranceAreNotAddedAgain()
    {
        // One shot per latitude at unit 1: 1000 lies within the tolerance of 0 and is not kept as
        // a new location, while 100_000 is.
        AsiShot[] shots = new[] { 0, 1000, 100_000 }.Select(lat => Shot(AsiEventType.Regular, ShotTime, Receiver(1, 2, 12, lat))).ToArray();

        AsiProcessingResult result = new AsiEventProcessor(0.001).Process(shots);

        Assert.Equal(3, result.Units[0].Shots.Count);
        Assert.Equal([0, AsiEventProcessor.ToDegreesLat(100_000)], result.Units[0].Locations.Select(location => location.Lat));
    }

    private static AsiShot Shot(AsiEventType eventType, DateTime time, params AsiShotReceiver[] receivers)
    {
        AsiShot shot = new() { EventType = eventType, Line = 10, Station = 101, SourceType = 40, RecordLength = 2000, ShotId = 8 };
        shot.SetShotDateTime(time);
        shot.Receivers.AddRange(receivers);
        return shot;
    }

    private static AsiShotReceiver Receiver(uint unitId, uint dacStation, uint station, int lat)
        => new() { Line = 5 + dacStation / 2, Station = station, Active = 1, UnitId = unitId, DacStation = dacStation, Lat = lat };
}
