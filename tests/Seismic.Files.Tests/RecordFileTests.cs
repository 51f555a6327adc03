/*
 * Round-trips a three-trace record through DefaultShotRecordWriter and DefaultShotRecordReader in
 * SEG-2 and SEG-Y, and checks that short or unreadable files throw InvalidDataException. Files go
 * to a temporary folder that Dispose deletes.
 */
using Seismic.Core;

namespace Seismic.Files.Tests;

public sealed class RecordFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(SeismicFileFormat.Seg2, "shot.sg2")]
    [InlineData(SeismicFileFormat.Segy, "shot.sgy")]
    public async Task SavedRecordLoadsBack(SeismicFileFormat format, string fileName)
    {
        ShotRecord record = new()
        {
            Ffid = 17,
            SampleRate = 500,
            Samples = 4,
            TriggerTime = HighPrecisionDateTime.FromComponents(2026, 3, 1, 12, 0, 5, 250_123),
            Traces =
            [
                new Trace { ChannelNumber = 0, LineNumber = 10, StationNumber = 101, Samples = [0.5, -1.25, 2, 0], HasData = true },
                // A trace without data is not written.
                new Trace { ChannelNumber = 5, Samples = [9, 9, 9, 9] },
                new Trace { ChannelNumber = 1, LineNumber = 11, StationNumber = 102, Samples = [1, 2, 3, 4], HasData = true }
            ]
        };
        string path = Path.Combine(_folder, fileName);

        await new DefaultShotRecordWriter().SaveAsync(record, path, format);
        ShotRecord loaded = await new DefaultShotRecordReader().LoadAsync(path);

        // Two traces come back because channel 5, with HasData false, is not saved; the loaded
        // traces keep their order, channel, line, station and samples.
        Assert.Equal((17, 500, 4, 2), (loaded.Ffid, loaded.SampleRate, loaded.Samples, loaded.Traces.Count));
        // The microsecond part 250123 must survive the round trip in both formats.
        Assert.Equal(record.TriggerTime.DateTime, loaded.TriggerTime.DateTime);
        Assert.Equal(
            [(0, 10, 101, record.Traces[0].Samples), (1, 11, 102, record.Traces[2].Samples)],
            loaded.Traces.Select(trace => (trace.ChannelNumber, trace.LineNumber, trace.StationNumber, trace.Samples)));
        if (format == SeismicFileFormat.Segy)
        {
            // The SEG-Y text header is 40 cards of 80 characters with no line breaks between them.
            string text = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 3200);
            // Each card starts with C, the card number right-aligned in two places and a space,
            // e.g. "C 1 " and "C40 ".
            Assert.Equal(Enumerable.Range(1, 40).Select(card => $"C{card,2} "), Enumerable.Range(0, 40).Select(card => text.Substring(card * 80, 4)));
        }
    }

    [Theory]
    [InlineData("bad.sg2", new byte[] { 0x55, 0x3B, 0, 0 })]
    [InlineData("short.sgy", new byte[] { 0, 0, 0, 0 })]
    [InlineData("shot.txt", new byte[] { 0 })]
    public async Task FilesWithoutReadableHeadersAreRejected(string fileName, byte[] content)
    {
        string path = Path.Combine(_folder, fileName);
        File.WriteAllBytes(path, content);

        await Assert.ThrowsAsync<InvalidDataException>(() => new DefaultShotRecordReader().LoadAsync(path));
    }
}
