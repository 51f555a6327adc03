/*
 * Writes each trace of a shot record to its own miniSEED file, made of fixed 512-byte data records
 * that each hold up to 112 samples as big-endian 32-bit floats after a 64-byte header carrying one
 * blockette 1000. SaveRecord takes the network, station, location and channel codes from the
 * optional StationMap when it has an entry for the trace. Otherwise it derives them from the
 * trace's DAQ and channel numbers. It then builds a file name from these codes and the trigger
 * time rounded to the second, and calls WriteTrace. WriteTrace slices the samples into records,
 * advances the start time per slice and numbers records from 1, while BuildRecord fills the fixed
 * header through the big-endian helpers.
 */
using System.Globalization;
using System.Text;
using Seismic.Core;

namespace Seismic.Files;

public sealed class MiniSeedWriter
{
    /// <summary>
    /// 512 = DataOffset 64 + SamplesPerRecord 112 × 4 bytes, so a full record has no unused space;
    /// blockette 1000 encodes the same length as 2^9.
    /// </summary>
    private const int RecordLength = 512;
    private const int DataOffset = 64;
    private const int SamplesPerRecord = 112;

    /// <summary>
    /// Optional; when null or lacking an entry for a trace, SaveRecord falls back to network ZZ,
    /// the DAQ number as station, the two-digit channel number as location and channel DPZ.
    /// </summary>
    public SeedStationMap? StationMap { get; set; }

    public IReadOnlyList<string> SaveRecord(ShotRecord record, string outputFolder)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            throw new ArgumentException("Output folder is required.", nameof(outputFolder));
        }

        if (record.SampleRate <= 0)
        {
            throw new InvalidDataException("Record has no sample rate.");
        }

        Directory.CreateDirectory(outputFolder);
        DateTime triggerTime = record.TriggerTime.DateTime;
        // Only the file names use the rounded time; the record headers receive the unrounded
        // triggerTime.
        DateTime roundedTime = CsvWriter.RoundToNearestSecond(triggerTime);
        List<string> paths = [];

        foreach (Trace trace in record.Traces)
        {
            string fileName;
            string network;
            string station;
            string location;
            string channel;

            // Check if we have SEED station metadata for this instrument
            if (StationMap is not null &&
                StationMap.TryGet((uint)trace.DaqNumber, trace.ChannelNumber, out string sourceId))
            {
                // The map's source ID is split into the four codes and also used verbatim as the
                // file-name prefix.
                ParseSourceId(sourceId, out network, out station, out location, out channel);
                fileName = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}_{1:yyMMdd}_{1:HHmmss}.mseed",
                    sourceId,
                    roundedTime);
            }
            else
            {
                network = "ZZ";
                station = trace.DaqNumber.ToString(CultureInfo.InvariantCulture);
                location = trace.ChannelNumber.ToString("00", CultureInfo.InvariantCulture);
                channel = "DPZ";

                // Line or station numbers of 0 or -1 count as unset and give the shorter name
                // without L and S parts, e.g. DAQ 12, channel 3 → 12_C3_ followed by the
                // yyMMdd_HHmmss stamp.
                if (trace.LineNumber == 0 || trace.StationNumber == 0 ||
                    trace.LineNumber == -1 || trace.StationNumber == -1)
                {
                    fileName = string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}_C{1}_{2:yyMMdd}_{2:HHmmss}.mseed",
                        trace.DaqNumber,
                        trace.ChannelNumber,
                        roundedTime);
                }
                else
                {
                    fileName = string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}_C{1}_L{2}_S{3}_{4:yyMMdd}_{4:HHmmss}.mseed",
                        trace.DaqNumber,
                        trace.ChannelNumber,
                        trace.LineNumber,
                        trace.StationNumber,
                        roundedTime);
                }
            }

            string path = Path.Combine(outputFolder, fileName);
            // All traces share the record's sample rate and trigger time; each call creates or
            // overwrites its file.
            WriteTrace(path, trace.Samples, record.SampleRate, triggerTime, network, station, location, channel);
            paths.Add(path);
        }

        return paths;
    }

    private static void WriteTrace(
        string path,
        double[] samples,
        int sampleRate,
        DateTime startTime,
        string network,
        string station,
        string location,
        string channel)
    {
        using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        int sequence = 1;
        // An empty sample array produces an empty file because no record is built. Example: 250
        // samples give records of 112, 112 and 26 samples, and the last record is still 512 bytes
        // with zeros after its data.
        for (int offset = 0; offset < samples.Length; offset += SamplesPerRecord)
        {
            int count = Math.Min(SamplesPerRecord, samples.Length - offset);
            // Each record's start is shifted by the samples already written, e.g. the second
            // record at 1000 Hz starts 112 / 1000 = 0.112 s after startTime.
            DateTime recordStart = startTime.AddSeconds(offset / (double)sampleRate);
            byte[] recordBytes = BuildRecord(samples, offset, count, sampleRate, recordStart, network, station, location, channel, sequence++);
            stream.Write(recordBytes, 0, recordBytes.Length);
        }
    }

    private static byte[] BuildRecord(
        double[] samples,
        int offset,
        int count,
        int sampleRate,
        DateTime startTime,
        string network,
        string station,
        string location,
        string channel,
        int sequence)
    {
        byte[] buffer = new byte[RecordLength];
        // Fixed header: six-digit sequence number, quality indicator D, a reserved space, then
        // station, location, channel and network codes padded with spaces or truncated to 5, 2, 3
        // and 2 characters.
        WriteAscii(buffer, 0, sequence.ToString("000000", CultureInfo.InvariantCulture), 6);
        buffer[6] = (byte)'D';
        buffer[7] = (byte)' ';
        WriteAscii(buffer, 8, station, 5);
        WriteAscii(buffer, 13, location, 2);
        WriteAscii(buffer, 15, channel, 3);
        WriteAscii(buffer, 18, network, 2);

        WriteUInt16(buffer, 20, (ushort)startTime.Year);
        WriteUInt16(buffer, 22, (ushort)startTime.DayOfYear);
        buffer[24] = (byte)startTime.Hour;
        buffer[25] = (byte)startTime.Minute;
        buffer[26] = (byte)startTime.Second;
        buffer[27] = 0;
        // Sub-second part in units of 0.0001 s: ticks are 100 ns, so dividing by 1000 turns e.g.
        // 0.25 s = 2,500,000 ticks into 2500.
        long fractionTicks = startTime.Ticks % TimeSpan.TicksPerSecond;
        WriteUInt16(buffer, 28, (ushort)(fractionTicks / 1000));
        WriteUInt16(buffer, 30, (ushort)count);
        // The rate is stored as a factor with multiplier 1, so the header rate is the integer
        // sampleRate itself.
        WriteInt16(buffer, 32, (short)sampleRate);
        WriteInt16(buffer, 34, 1);
        buffer[36] = 0;
        buffer[37] = 0;
        buffer[38] = 0;
        // Activity, I/O and quality flags are zero, byte 39 announces one following blockette, and
        // bytes 40–43 (time correction) stay zero.
        buffer[39] = 1;
        // Data begins at byte 64 and the first blockette at byte 48.
        WriteUInt16(buffer, 44, DataOffset);
        WriteUInt16(buffer, 46, 48);
        // Blockette 1000 with no next blockette: encoding 4 (32-bit IEEE float), word order 1
        // (big-endian), record length exponent 9 (2^9 = 512).
        WriteUInt16(buffer, 48, 1000);
        WriteUInt16(buffer, 50, 0);
        buffer[52] = 4;
        buffer[53] = 1;
        buffer[54] = 9;
        buffer[55] = 0;

        for (int index = 0; index < count; index++)
        {
            byte[] value = BitConverter.GetBytes((float)samples[offset + index]);
            // Floats are reversed on little-endian hosts so the bytes match the big-endian word
            // order declared at byte 53.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(value);
            }

            Buffer.BlockCopy(value, 0, buffer, DataOffset + index * 4, 4);
        }

        return buffer;
    }

    /// <summary>
    /// Splits an ID such as FDSN:XX_STA_00_D_P_Z (the prefix is optional) at underscores;
    /// everything from the fourth part on is joined without separators into the channel, so D_P_Z
    /// becomes DPZ. Missing station and location parts become empty, and a missing channel becomes
    /// DPZ.
    /// </summary>
    public static void ParseSourceId(string sourceId, out string network, out string station, out string location, out string channel)
    {
        // FDSN format: NETWORK_STATION_LOCATION_CHAN
        // SEED format: NET_STA_LOC_CHA (without prefix)
        string id = sourceId.StartsWith("FDSN:", StringComparison.Ordinal) ? sourceId[5..] : sourceId;
        string[] parts = id.Split('_');
        network = parts.Length > 0 ? parts[0] : "ZZ";
        station = parts.Length > 1 ? parts[1] : "";
        location = parts.Length > 2 ? parts[2] : "";

        if (parts.Length > 3)
        {
            var sb = new StringBuilder();
            for (int i = 3; i < parts.Length; i++) sb.Append(parts[i]);
            channel = sb.ToString();
        }
        else
        {
            channel = "DPZ";
        }
    }

    /// <summary>
    /// Characters are narrowed to one byte each; shorter values are space-padded and longer ones
    /// truncated to length.
    /// </summary>
    private static void WriteAscii(byte[] buffer, int offset, string value, int length)
    {
        for (int index = 0; index < length; index++)
        {
            buffer[offset + index] = index < value.Length ? (byte)value[index] : (byte)' ';
        }
    }

    /// <summary>
    /// Big-endian: high byte first.
    /// </summary>
    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value >> 8);
        buffer[offset + 1] = (byte)value;
    }

    private static void WriteInt16(byte[] buffer, int offset, short value)
    {
        // Reinterprets the bits so negative values are written in two's complement.
        WriteUInt16(buffer, offset, unchecked((ushort)value));
    }
}
