/*
 * Tests ASI shot files written by AsiWriter and read back by AsiReader, and the reader's handling
 * of a bad lead and a truncated tail. Also tests SifReader expanding SIF lines into source-event
 * shots and skipping bad lines.
 */
namespace Seismic.Files.Tests;

public sealed class ShotInfoFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AsiShotsLoadBackAsSaved()
    {
        List<AsiShot> shots =
        [
            Shot(AsiEventType.Regular, "first", Receiver(1, 1), Receiver(1, 2)),
            Shot(AsiEventType.Regular, "", Receiver(2, 2)),
            Shot(AsiEventType.Start, "start"),
            Shot(AsiEventType.End, "end", Receiver(3, 2)),
            Shot(AsiEventType.SourceEvent, "source")
        ];
        // One ignored shot checks that the Ignored flag is saved and loaded.
        shots[1].Ignored = true;
        string path = Path.Combine(_folder, "shotlines.asi");

        new AsiWriter().SaveShots(path, shots);
        List<AsiShot> loaded = new AsiReader().LoadShots(path);

        // End events are saved without their receivers.
        shots[3].Receivers.Clear();
        Assert.Equal(shots.Select(Describe), loaded.Select(Describe));
    }

    [Fact]
    public void AsiFilesNeedTheZeroLeadButNotWholeComments()
    {
        string path = Path.Combine(_folder, "shotlines.asi");
        // A file whose first four bytes are 1, 0, 0, 0 instead of zeros must be rejected.
        File.WriteAllBytes(path, [1, 0, 0, 0, .. new byte[20]]);
        Assert.Throws<InvalidDataException>(() => new AsiReader().LoadShots(path));

        new AsiWriter().SaveShots(path, [Shot(AsiEventType.Regular, "kept"), Shot(AsiEventType.Regular, "cut")]);
        using (FileStream stream = new(path, FileMode.Open))
        {
            // With 2 bytes trimmed from the end, the second shot is still expected, but with an
            // empty comment instead of "cut".
            stream.SetLength(stream.Length - 2);
        }

        Assert.Equal(["kept", ""], new AsiReader().LoadShots(path).Select(shot => shot.Comment));
    }

    [Fact]
    public void SifLinesGiveOneShotPerSourceAndBadLinesAreSkipped()
    {
        string path = Path.Combine(_folder, "shots.sif");
        File.WriteAllLines(path,
        [
            SifLine("2026-03-01 12:00:05.750250", "2", "3;4", flag: "0"),
            SifLine("2026-03-01 12:00:06.000000", "1", "9", flag: "1"),
            "1,2,3",
            SifLine("2026-03-01 noon", "1", "9", flag: "0"),
            SifLine("2026-03-01 12:00:07.000000", "1", "5", flag: "0")
        ]);

        // Expected: the first line gives sources 3 and 4, and the last line gives 5. The flagged
        // line, the three-field line and the unparsable timestamp are skipped.
        List<AsiShot> shots = new SifReader().LoadShots(path);

        Assert.Equal([3u, 4u, 5u], shots.Select(shot => shot.SourceType));
        Assert.All(shots, shot => Assert.Equal((AsiEventType.SourceEvent, 10u, 101u), (shot.EventType, shot.Line, shot.Station)));
        // The timestamp's .750250 s is 7_502_500 ticks, so SIF times keep the microsecond.
        Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 5).AddTicks(7_502_500), shots[0].GetShotDateTime());
    }

    private static string SifLine(string timestamp, string sourceCount, string sources, string flag)
    {
        // 26 fields of "0", with the ones the test needs set below.
        string[] fields = Enumerable.Repeat("0", 26).ToArray();
        (fields[0], fields[1], fields[4], fields[5], fields[6]) = ("11", "12", timestamp, "1050", "10120");
        (fields[11], fields[12], fields[25]) = (sourceCount, sources, flag);
        return string.Join(",", fields);
    }

    private static AsiShot Shot(AsiEventType eventType, string comment, params AsiShotReceiver[] receivers)
    {
        // A negative Lat checks that signed coordinates survive the round trip.
        AsiShot shot = new() { FileNumber = 5, Line = 10, Station = 101, EventType = eventType, ShotId = 8, EpId = 9, SourceType = 2, RecordLength = 2000, SampleRate = 500, Lat = -300, Lon = 400, Comment = comment };
        shot.SetShotDateTime(new DateTime(2026, 3, 1, 12, 0, 5).AddTicks(7_502_500));
        shot.Receivers.AddRange(receivers);
        return shot;
    }

    private static AsiShotReceiver Receiver(uint unitId, uint dacStation)
        => new() { Line = 10, Station = 100 + dacStation, Active = 1, UnitId = unitId, DacStation = dacStation, ReceiverType = 1, Lat = -30, Lon = 40 };

    /// <summary>
    /// One string per shot holds every field and receiver, so a single comparison checks the whole
    /// round trip.
    /// </summary>
    private static string Describe(AsiShot shot)
        => $"{shot.FileNumber} {shot.Line} {shot.Station} {shot.EventType} {shot.Ignored} {shot.GetShotDateTime():O} {shot.ShotId} {shot.EpId} "
            + $"{shot.SourceType} {shot.RecordLength} {shot.SampleRate} {shot.Lat} {shot.Lon} {shot.Comment}|"
            + string.Join("|", shot.Receivers.Select(r => $"{r.Line} {r.Station} {r.Active} {r.UnitId} {r.DacStation} {r.ReceiverType} {r.Lat} {r.Lon}"));
}
