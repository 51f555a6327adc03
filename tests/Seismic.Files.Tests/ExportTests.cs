/*
 * Tests CsvWriter and MiniSeedWriter on records from the Record helper. The cases are CSV rows
 * timed from the sample index, CSV naming and the rate check, miniSEED record layout and naming,
 * and SEED ids taken from a station map file.
 */
using System.Buffers.Binary;
using System.Text;
using Seismic.Core;

namespace Seismic.Files.Tests;

public sealed class ExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void CsvHasOneRowPerSampleTimedFromItsIndex()
    {
        ShotRecord record = Record(4000, new double[4001], [2.5]);
        string path = Path.Combine(_folder, "shot.csv");

        new CsvWriter().SaveRecord(record, path);

        string[] lines = File.ReadAllLines(path);
        // A header row plus one row per sample of the longest trace: 4001 + 1 = 4002.
        Assert.Equal(4002, lines.Length);
        Assert.Equal("Timestamp,7(0),7(1)", lines[0]);
        Assert.Equal("26/03/01 12:00:05.250,0.000000000,2.500000000", lines[1]);
        // Index 3 at 4000 Hz is 0.75 ms after .250 and shows as .251, so times are rounded to the
        // millisecond; the one-sample second trace reads 0 from here on.
        Assert.Equal("26/03/01 12:00:05.251,0.000000000,0.000000000", lines[4]);
        Assert.StartsWith("26/03/01 12:00:06.250,", lines[4001]);
    }

    [Fact]
    public void CsvNamesRoundToTheNearestSecondAndNeedARate()
    {
        // 12:00:05.500 rounds up to 06 in the name, which is DAQ, yymmdd and HHmmss; a rate of 0
        // must throw.
        Assert.Equal("7_260301_120006.csv", CsvWriter.MakeFileName(7, new DateTime(2026, 3, 1, 12, 0, 5, 500)));
        Assert.Throws<InvalidDataException>(() => new CsvWriter().SaveRecord(Record(0, [1]), Path.Combine(_folder, "x.csv")));
    }

    [Fact]
    public void MiniSeedWritesOneFileOfRecordsPerTrace()
    {
        double[] samples = Enumerable.Range(0, 113).Select(index => index * 0.5).ToArray();
        ShotRecord record = Record(500, samples, [1.5]);
        (record.Traces[0].LineNumber, record.Traces[0].StationNumber) = (10, 101);

        IReadOnlyList<string> paths = new MiniSeedWriter().SaveRecord(record, _folder);

        // Names are DAQ and channel, then line and station only where set, then the trigger date
        // and time.
        Assert.Equal(["7_C0_L10_S101_260301_120005.mseed", "7_C1_260301_120005.mseed"], paths.Select(Path.GetFileName));
        byte[] file = File.ReadAllBytes(paths[0]);
        Assert.Equal(1024, file.Length);
        // Fixed header: sequence 000001, quality D, station 7, location 00, channel DPZ, network
        // ZZ.
        Assert.Equal("000001D 7    00DPZZZ", Encoding.ASCII.GetString(file, 0, 20));
        Assert.Equal("000002", Encoding.ASCII.GetString(file, 512, 6));
        // Year, day, hour, minute, second, fraction in 0.0001 s, samples and rate; the second
        // record starts 112 samples (0.224 s) later.
        Assert.Equal([2026, 60, 12 << 8, 5 << 8, 2500, 112, 500, 1, 64, 48, 1000], Fields(file, 0, 20, 22, 24, 26, 28, 30, 32, 34, 44, 46, 48));
        // 2500 plus 2240 for the 0.224 s gives 4740, with one leftover sample in record 2.
        Assert.Equal([4740, 1], Fields(file, 512, 28, 30));
        // Blockette 1000 fields: encoding 4 (32-bit float), byte order 1 (big-endian) and record
        // length 2^9 = 512.
        Assert.Equal((4, 1, 9), (file[52], file[53], file[54]));
        Assert.Equal(0.5f, BinaryPrimitives.ReadSingleBigEndian(file.AsSpan(68)));
        // Each record holds 112 samples, so record 2 starts with sample 112, which is 56.
        Assert.Equal(56f, BinaryPrimitives.ReadSingleBigEndian(file.AsSpan(512 + 64)));
    }

    [Fact]
    public void MiniSeedTakesMappedTracesFromTheStationMapFile()
    {
        string mapPath = Path.Combine(_folder, "stations.csv");
        // Comment and blank lines are skipped. Only DAQ 7 channel 1 is mapped, so channel 0 keeps
        // its default name.
        File.WriteAllLines(mapPath, ["# DAQ, channel, SEED id", "", "7, 1, \"FDSN:XX_STA1_10_H_H_Z\""]);
        string output = Path.Combine(_folder, "out");

        IReadOnlyList<string> paths = new MiniSeedWriter { StationMap = SeedStationMap.Load(mapPath) }
            .SaveRecord(Record(500, [1], [2]), output);

        Assert.Equal(["7_C0_260301_120005.mseed", "FDSN:XX_STA1_10_H_H_Z_260301_120005.mseed"], paths.Select(Path.GetFileName));
        Assert.Equal("STA1 10HHZXX", Encoding.ASCII.GetString(File.ReadAllBytes(paths[1]), 8, 12));
    }

    private static int[] Fields(byte[] file, int record, params int[] offsets)
        => offsets.Select(offset => (int)BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(record + offset))).ToArray();

    /// <summary>
    /// DAQ 7, one trace per channel, triggered at 2026-03-01 12:00:05.250.
    /// </summary>
    private static ShotRecord Record(int sampleRate, params double[][] traces) => new()
    {
        SampleRate = sampleRate,
        Samples = traces.Max(samples => samples.Length),
        TriggerTime = HighPrecisionDateTime.FromComponents(2026, 3, 1, 12, 0, 5, 250_000),
        Traces = traces.Select((samples, channel) => new Trace { DaqNumber = 7, ChannelNumber = channel, Samples = samples, HasData = true }).ToList()
    };
}
