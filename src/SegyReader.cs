/*
 * Parses a single-shot SEG-Y file into a ShotRecord. The binary header supplies the sample
 * interval, sample format and sample count. The rest of the file is then read as a run of 240-byte
 * trace headers, each followed by big-endian 4-byte samples.
 * SeismicFileHelpers.PopulateTraceMetrics fills in each trace's metrics. The record keeps the
 * first nonzero FFID and the trigger time from the last trace with a valid date, and
 * SeismicFileHelpers.CompleteRecord then makes every trace the same length and fills in the
 * record-level counts.
 */
using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Reads single-shot SEG-Y files into <see cref="ShotRecord"/> objects.
/// </summary>
public sealed class SegyReader
{
    private const int TextHeaderSize = 3200;
    private const int BinaryHeaderSize = 400;
    private const int TraceHeaderSize = 240;

    /// <summary>
    /// Loads record.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>The result produced by the operation.</returns>
    public ShotRecord LoadRecord(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("SEG-Y file not found.", filePath);
        }

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);
        // Both headers must be present before anything is read; a shorter file is rejected rather
        // than partly parsed.
        if (stream.Length < TextHeaderSize + BinaryHeaderSize)
        {
            throw new InvalidDataException("Invalid SEG-Y file: missing headers.");
        }

        reader.ReadBytes(TextHeaderSize);
        var binaryHeader = reader.ReadBytes(BinaryHeaderSize);
        // The header stores the interval in microseconds and it is inverted to hertz: 500 gives
        // 2000, and 333 gives 3003.003, rounded to 3003; an interval of zero leaves the rate at 0.
        var sampleRateRaw = ReadUInt16BigEndian(binaryHeader, 16);
        var sampleRate = sampleRateRaw > 0 ? (int)Math.Round(1_000_000.0 / sampleRateRaw) : 0;
        // Format code 2 selects 32-bit integer samples; every other code is read as IEEE float.
        var formatCode = ReadInt16BigEndian(binaryHeader, 24);
        var samples = ReadUInt16BigEndian(binaryHeader, 20);
        // The 16-bit count at byte 20 is zero when the count is held in the 32-bit field at byte
        // 62 instead.
        if (samples == 0)
        {
            samples = ReadInt32BigEndian(binaryHeader, 62);
        }

        var record = new ShotRecord
        {
            SampleRate = sampleRate,
            Samples = samples,
            Ffid = 0,
            TriggerTime = HighPrecisionDateTime.UtcNow,
            Traces = new List<Trace>()
        };

        // Reading stops once less than a full trace header remains, so any trailing bytes are
        // ignored.
        while (stream.Position + TraceHeaderSize <= stream.Length)
        {
            var traceHeader = reader.ReadBytes(TraceHeaderSize);
            // The trace header is consulted only while samples is still zero, so the first trace
            // that supplies a count fixes it for all later traces.
            if (samples == 0)
            {
                samples = ReadUInt16BigEndian(traceHeader, 114);
            }

            if (samples == 0)
            {
                samples = ReadInt32BigEndian(traceHeader, 196);
            }

            // A negative count, or too few bytes left for samples times 4, ends reading and keeps
            // the traces already read.
            if (samples < 0 || stream.Position + (long)samples * 4L > stream.Length)
            {
                break;
            }

            var values = new double[samples];
            for (var index = 0; index < samples; index++)
            {
                values[index] = formatCode == 2
                    ? ReadInt32BigEndian(reader)
                    : ReadSingleBigEndian(reader);
            }

            var ffid = ReadInt32BigEndian(traceHeader, 8);
            var year = ReadInt16BigEndian(traceHeader, 156);
            var dayOfYear = ReadInt16BigEndian(traceHeader, 158);
            var hour = ReadInt16BigEndian(traceHeader, 160);
            var minute = ReadInt16BigEndian(traceHeader, 162);
            var second = ReadInt16BigEndian(traceHeader, 164);
            var microseconds = ReadInt32BigEndian(traceHeader, 232);
            // The channel is stored one-based at byte 24 and is shifted back to zero-based. A
            // negative record number at byte 12 is clamped to 0 before the uint cast. The lag at
            // byte 104 is in milliseconds, so 250 becomes 0.25 s.
            var trace = new Trace
            {
                ChannelNumber = ReadInt32BigEndian(traceHeader, 24) - 1,
                SourceId = traceHeader[56],
                DaqNumber = ReadInt16BigEndian(traceHeader, 212),
                DaqRecordNumber = (uint)Math.Max(0, ReadInt32BigEndian(traceHeader, 12)),
                LineNumber = ReadInt32BigEndian(traceHeader, 20),
                StationNumber = ReadInt32BigEndian(traceHeader, 16),
                GainDb = ReadInt16BigEndian(traceHeader, 120),
                PretriggerSeconds = ReadInt16BigEndian(traceHeader, 104) / 1000.0,
                Samples = values
            };

            SeismicFileHelpers.PopulateTraceMetrics(trace);

            record.Traces.Add(trace);
            // The record's sample count tracks the longest trace, so CompleteRecord pads the
            // shorter ones with zeros.
            if (values.Length > record.Samples)
            {
                record.Samples = values.Length;
            }

            // An FFID of zero counts as unset, so the first trace with a nonzero value sets it.
            if (record.Ffid == 0)
            {
                record.Ffid = ffid;
            }

            if (year > 1 && dayOfYear is >= 1 and <= 366)
            {
                try
                {
                    // Adding dayOfYear minus one to the first of January keeps day 1 on that day
                    // and puts day 32 on the first of February. An hour, minute or second out of
                    // range throws here and is caught.
                    var dateTime = new DateTime(year, 1, 1, hour, minute, second, DateTimeKind.Utc).AddDays(dayOfYear - 1);
                    record.TriggerTime = new HighPrecisionDateTime(dateTime, microseconds);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Keep the defaulted trigger time if the header contains an invalid date.
                }
            }
        }

        SeismicFileHelpers.CompleteRecord(record);
        return record;
    }

    /// <summary>
    /// The cast to short makes the bytes FF FF read as -1, while ReadUInt16BigEndian returns 65535
    /// for the same bytes.
    /// </summary>
    private static short ReadInt16BigEndian(byte[] buffer, int offset)
        => (short)((buffer[offset] << 8) | buffer[offset + 1]);

    private static int ReadUInt16BigEndian(byte[] buffer, int offset)
        => (buffer[offset] << 8) | buffer[offset + 1];

    private static int ReadInt32BigEndian(byte[] buffer, int offset)
        => (buffer[offset] << 24)
            | (buffer[offset + 1] << 16)
            | (buffer[offset + 2] << 8)
            | buffer[offset + 3];

    /// <summary>
    /// Reads one byte at a time from the stream; the length check before each trace keeps these
    /// reads inside the file.
    /// </summary>
    private static int ReadInt32BigEndian(BinaryReader reader)
    {
        var b0 = reader.ReadByte();
        var b1 = reader.ReadByte();
        var b2 = reader.ReadByte();
        var b3 = reader.ReadByte();
        return (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
    }

    /// <summary>
    /// The four bytes are reinterpreted bit for bit as a float through the overlaid union, not
    /// converted numerically.
    /// </summary>
    private static float ReadSingleBigEndian(BinaryReader reader)
    {
        var raw = ReadInt32BigEndian(reader);
        var union = new FloatInt32Union { Int32Value = raw };
        return union.SingleValue;
    }
}
