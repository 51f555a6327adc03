/*
 * Tests SEG-D reading through DefaultShotRecordReader on files from BuildSegd, in each of three
 * sample formats. Each file has one general header block, one channel set descriptor and two
 * traces with one extension block each. Further cases cover an unsupported format, cut headers and
 * a cut second trace.
 */
using Seismic.Core;

namespace Seismic.Files.Tests;

public sealed class SegdRecordReaderTests : IDisposable
{
    /// <summary>
    /// 70000 exceeds 16 bits, so both the 24-bit and 32-bit reads must keep all its bits.
    /// </summary>
    private static readonly double[][] TraceSamples = [[1, -2, 70000], [-8, 5]];
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(0x8058)]
    [InlineData(0x8036)]
    [InlineData(0x8038)]
    public async Task RecordLoadsThroughDefaultReader(int bcdFormat)
    {
        ShotRecord record = await LoadAsync(BuildSegd(bcdFormat));

        Assert.Equal((500, 1234, 3, true), (record.SampleRate, record.Ffid, record.Samples, record.IsComplete));
        Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 5, DateTimeKind.Utc), record.TriggerTime.DateTime);
        // The second trace takes two samples from its channel set and is padded to three.
        Assert.Equal(
            [(0, 10, 100, new double[] { 1, -2, 70000 }), (1, 11, 101, new double[] { -8, 5, 0 })],
            record.Traces.Select(trace => (trace.ChannelNumber, trace.LineNumber, trace.StationNumber, trace.Samples)));
    }

    [Fact]
    public async Task UnreadableFilesAreRejectedAndCutTracesEndTheRead()
    {
        InvalidDataException unsupported = await Assert.ThrowsAsync<InvalidDataException>(() => LoadAsync(BuildSegd(0x8015)));
        Assert.Contains("8015", unsupported.Message);
        // 20 bytes is under the 32-byte general header, so Parse rejects it.
        await Assert.ThrowsAsync<InvalidDataException>(() => LoadAsync(BuildSegd(0x8058)[..20]));

        // Dropping 4 bytes cuts the second trace's last float, so only the first trace is kept.
        byte[] cutInSecondTrace = BuildSegd(0x8058)[..^4];
        Assert.Single((await LoadAsync(cutInSecondTrace)).Traces);
    }

    private async Task<ShotRecord> LoadAsync(byte[] content)
    {
        string path = Path.Combine(_folder, "shot.segd");
        File.WriteAllBytes(path, content);
        return await new DefaultShotRecordReader().LoadAsync(path);
    }

    /// <summary>
    /// File 1234, 2026 day 60 (1 March) 12:00:05, 500 Hz, one channel set of 4 ms, two traces.
    /// </summary>
    private static byte[] BuildSegd(int bcdFormat)
    {
        using MemoryStream stream = new();
        byte[] general = new byte[32];
        (general[0], general[1], general[2], general[3]) = (0x12, 0x34, (byte)(bcdFormat >> 8), (byte)bcdFormat);
        (general[10], general[12], general[13], general[15]) = (0x26, 0x60, 0x12, 0x05);
        (general[22], general[27], general[28]) = (32, 1, 1);
        stream.Write(general);
        byte[] channelSet = new byte[32];
        // Start 0 and end 2 in 2 ms units make a 4 ms set, which is 2 samples at 500 Hz.
        channelSet[5] = 2;
        stream.Write(channelSet);

        for (int trace = 0; trace < TraceSamples.Length; trace++)
        {
            byte[] header = new byte[20];
            (header[2], header[3], header[5], header[9]) = (1, 1, (byte)(trace + 1), 1);
            stream.Write(header);
            byte[] extension = new byte[32];
            (extension[2], extension[5]) = ((byte)(10 + trace), (byte)(100 + trace));
            // Only the first trace gives its sample count.
            extension[9] = trace == 0 ? (byte)3 : (byte)0;
            stream.Write(extension);
            foreach (double sample in TraceSamples[trace])
            {
                // Reversing BitConverter's bytes gives big-endian order on little-endian hosts;
                // for 8036 the high byte is skipped, leaving 24 bits.
                byte[] value = BitConverter.GetBytes(bcdFormat == 0x8058 ? BitConverter.SingleToInt32Bits((float)sample) : (int)sample);
                Array.Reverse(value);
                stream.Write(value, bcdFormat == 0x8036 ? 1 : 0, bcdFormat == 0x8036 ? 3 : 4);
            }
        }

        return stream.ToArray();
    }
}
