/*
 * Reads a SEG-2 seismic file into a ShotRecord with one Trace per usable trace descriptor.
 * LoadBinarySeg2 reads the fixed file descriptor and the table of trace descriptor offsets, parses
 * the file's string block into shot-level settings, then visits each offset to read its 32-byte
 * descriptor, its string block and its sample data. Unusable entries are skipped rather than
 * treated as errors. String blocks become case-insensitive key/value dictionaries that ReadInt,
 * ReadDouble and ReadString query with fallbacks, and SeismicFileHelpers finishes each trace and
 * the record.
 */
using System.Globalization;
using System.Text;
using Seismic.Core;

namespace Seismic.Files;

public sealed class Seg2Reader
{
    /// <summary>
    /// Compared against values read with BinaryReader, which reads little-endian.
    /// </summary>
    private const ushort FileDescriptorBlockId = 0x3A55;
    private const ushort TraceDescriptorBlockId = 0x4422;

    public ShotRecord LoadRecord(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("SEG-2 file not found.", filePath);
        }

        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using BinaryReader reader = new(stream, Encoding.ASCII, leaveOpen: false);

        // Guards the two-byte block ID read, so shorter files fail here rather than with an
        // end-of-stream exception.
        if (stream.Length < 2)
        {
            throw new InvalidDataException("Invalid SEG-2 file: missing file descriptor.");
        }

        stream.Position = 0;
        return LoadBinarySeg2(stream, reader);
    }

    private static ShotRecord LoadBinarySeg2(FileStream stream, BinaryReader reader)
    {
        ushort fileDescriptorBlockId = reader.ReadUInt16();
        if (fileDescriptorBlockId != FileDescriptorBlockId)
        {
            throw new InvalidDataException("Invalid SEG-2 file: invalid file descriptor block id.");
        }

        // The revision number is skipped; fileDescriptorBlockSize is the byte size of the trace
        // pointer table that follows the 32-byte fixed part.
        _ = reader.ReadInt16();
        ushort fileDescriptorBlockSize = reader.ReadUInt16();
        ushort numberOfTraces = reader.ReadUInt16();
        byte stringTerminatorSize = reader.ReadByte();
        byte firstStringTerminator = reader.ReadByte();
        byte secondStringTerminator = reader.ReadByte();
        // Three bytes after the string terminators are skipped, then 18 reserved bytes, which
        // brings the reader to offset 32 where the pointer table starts.
        _ = reader.ReadByte();
        _ = reader.ReadByte();
        _ = reader.ReadByte();
        _ = reader.ReadBytes(18); // Reserved

        uint[] traceDescriptorPointers = new uint[numberOfTraces];
        // Each entry is an absolute file offset of a trace descriptor; numberOfTraces 0 yields a
        // record without traces.
        for (int index = 0; index < numberOfTraces; index++)
        {
            traceDescriptorPointers[index] = reader.ReadUInt32();
        }

        // The file's string block starts after the fixed 32 bytes plus the pointer table, e.g. a
        // 96-byte table puts it at offset 128.
        stream.Position = 32 + fileDescriptorBlockSize;
        Dictionary<string, string> fileHeader = ReadStringBlock(reader, stringTerminatorSize, firstStringTerminator, secondStringTerminator);

        ShotRecord record = new()
        {
            Ffid = ReadInt(fileHeader, "SHOT_SEQUENCE_NUMBER", ReadInt(fileHeader, "SHOT_ID", 0)),
            SampleRate = ReadInt(fileHeader, "SAMPLE_RATE", 0),
            Samples = 0,
            TriggerTime = ParseShotTriggerTime(fileHeader),
            Traces = []
        };

        foreach (uint traceDescriptorOffset in traceDescriptorPointers)
        {
            // Zero or out-of-range pointers are skipped, while a descriptor with fewer than 32
            // bytes left ends the whole loop, including any remaining pointers.
            if (traceDescriptorOffset == 0 || traceDescriptorOffset >= stream.Length)
            {
                continue;
            }

            stream.Position = traceDescriptorOffset;
            if (stream.Position + 32 > stream.Length)
            {
                break;
            }

            ushort traceDescriptorId = reader.ReadUInt16();
            if (traceDescriptorId != TraceDescriptorBlockId)
            {
                continue;
            }

            // Descriptor layout: ID, descriptor size, data block size, sample count, format code
            // and 19 reserved bytes, 32 bytes in all.
            ushort traceDescriptorSize = reader.ReadUInt16();
            uint dataBlockSize = reader.ReadUInt32();
            int sampleCount = (int)reader.ReadUInt32();
            byte dataFormat = reader.ReadByte();
            _ = reader.ReadBytes(19); // Reserved bytes

            // Counts above int.MaxValue turn negative in the cast and are skipped.
            if (sampleCount < 0)
            {
                continue;
            }

            // The string block is read right after the fixed 32 bytes and ends at a zero-length
            // entry; the sample data is located separately through traceDescriptorSize.
            Dictionary<string, string> traceHeader = ReadStringBlock(reader, stringTerminatorSize, firstStringTerminator, secondStringTerminator);
            double[]? samples = ReadTraceSamples(reader, stream, traceDescriptorOffset, traceDescriptorSize, dataBlockSize, sampleCount, dataFormat, traceHeader);
            if (samples is null)
            {
                continue;
            }

            // The index passed is the count of traces kept so far, used as the default channel
            // number.
            Trace trace = BuildTrace(traceHeader, samples, record.Traces.Count);
            record.Traces.Add(trace);
            // Samples tracks the longest trace.
            record.Samples = samples.Length > record.Samples ? samples.Length : record.Samples;

            if (record.SampleRate <= 0)
            {
                // Only when the file header had no SAMPLE_RATE: the first trace with a positive
                // SAMPLE_INTERVAL sets the rate, e.g. 0.00025 s → 4000 Hz, and later traces leave
                // it alone because the rate is then positive.
                double sourceSampleInterval = ReadDouble(traceHeader, "SAMPLE_INTERVAL", 0d);
                if (sourceSampleInterval > 0)
                {
                    record.SampleRate = (int)Math.Round(1d / sourceSampleInterval, MidpointRounding.AwayFromZero);
                }
            }
        }

        SeismicFileHelpers.CompleteRecord(record);
        return record;
    }

    private static double[]? ReadTraceSamples(
        BinaryReader reader,
        FileStream stream,
        uint offset,
        ushort traceDescriptorSize,
        uint dataBlockSize,
        int sampleCount,
        byte dataFormat,
        Dictionary<string, string> traceHeader)
    {
        // Format codes 1, 2, 4 and 5 map to 16-bit and 32-bit integers, 32-bit floats and 64-bit
        // floats; any other code makes the trace be skipped.
        if (dataFormat is not (1 or 2 or 4 or 5))
        {
            return null;
        }

        int bytesPerSample = dataFormat switch
        {
            1 => 2,
            2 => 4,
            4 => 4,
            5 => 8,
            _ => 0
        };

        long dataStart = offset + traceDescriptorSize;
        if (dataStart < 0 || dataStart >= stream.Length)
        {
            return null;
        }

        stream.Position = dataStart;
        long remainingBytes = stream.Length - dataStart;
        // Computed in long so large counts can't overflow; the samples must fit both in the rest
        // of the file and in the declared data block, otherwise the trace is skipped.
        long needed = (long)sampleCount * bytesPerSample;
        if (needed > remainingBytes || dataBlockSize < needed)
        {
            return null;
        }

        double scale = ComputeScale(traceHeader);
        double[] samples = new double[sampleCount];
        // Every raw value, integer or float, is multiplied by the same per-trace scale.
        for (int index = 0; index < sampleCount; index++)
        {
            switch (dataFormat)
            {
                case 1:
                    samples[index] = reader.ReadInt16() * scale;
                    break;
                case 2:
                    samples[index] = reader.ReadInt32() * scale;
                    break;
                case 4:
                    samples[index] = reader.ReadSingle() * scale;
                    break;
                case 5:
                    samples[index] = reader.ReadDouble() * scale;
                    break;
            }
        }

        return samples;
    }

    /// <summary>
    /// Without DESCALING_FACTOR or STACK the scale is 1000 × 0.001 / 1 = 1. Example:
    /// DESCALING_FACTOR 0.5 and STACK 4 give 0.5 × 0.001 / 4 = 0.000125. Stack values below 1 count
    /// as 1, and a zero scale falls back to 1.
    /// </summary>
    private static double ComputeScale(Dictionary<string, string> traceHeader)
    {
        double descaling = ReadDouble(traceHeader, "DESCALING_FACTOR", 1000d);
        int stack = ReadInt(traceHeader, "STACK", 1);
        if (stack < 1)
        {
            stack = 1;
        }

        double scale = descaling * 0.001 / stack;
        return scale == 0 ? 1 : scale;
    }

    private static Trace BuildTrace(Dictionary<string, string> header, double[] samples, int traceIndex)
    {
        // CHANNEL is taken as zero-based; CHANNEL_NUMBER, when present, overrides it as a
        // one-based value, so CHANNEL_NUMBER 1 → 0, and values below 1 clamp to 0.
        int channel = ReadInt(header, "CHANNEL", traceIndex);
        if (header.ContainsKey("CHANNEL_NUMBER"))
        {
            int sourceChannel = ReadInt(header, "CHANNEL_NUMBER", traceIndex + 1);
            channel = Math.Max(0, sourceChannel - 1);
        }

        // DELAY takes precedence: a negative delay is a pretrigger, e.g. -0.05 → 0.05 s, and a
        // positive one gives 0; PRETRIGGER is read only when DELAY is absent or unparseable.
        double delayRaw = ReadDouble(header, "DELAY", double.NaN);
        double pretrigger = double.IsNaN(delayRaw)
            ? ReadDouble(header, "PRETRIGGER", 0d)
            : Math.Max(0d, -delayRaw);

        string gpsString = ReadString(header, "GPS_STRING");
        // Without GPS_STRING, the text after the first ';' in NOTE is used; nothing is taken when
        // ';' is the last character.
        if (gpsString.Length == 0 && header.TryGetValue("NOTE", out string? note))
        {
            int separator = note.IndexOf(';');
            if (separator >= 0 && separator + 1 < note.Length)
            {
                gpsString = note[(separator + 1)..];
            }
        }

        Trace trace = new()
        {
            ChannelNumber = channel,
            DaqNumber = ReadInt(header, "DAQ_NUMBER", ReadInt(header, "RECEIVER_SPECS", 0)),
            DaqChannelNumber = ReadInt(header, "DAQ_CHANNEL", 0),
            LineNumber = ReadInt(header, "LINE", ReadInt(header, "LINE_ID", 0)),
            StationNumber = ReadInt(header, "STATION", ReadInt(header, "RECEIVER_STATION_NUMBER", 0)),
            GainDb = ReadInt(header, "GAIN", 0),
            PretriggerSeconds = pretrigger,
            GpsString = gpsString,
            Samples = samples
        };

        SeismicFileHelpers.PopulateTraceMetrics(trace);
        return trace;
    }

    private static HighPrecisionDateTime ParseShotTriggerTime(Dictionary<string, string> header)
    {
        string dateValue = ReadString(header, "ACQUISITION_DATE");
        string timeValue = ReadString(header, "ACQUISITION_TIME");
        // ACQUISITION_DATE and ACQUISITION_TIME are joined and parsed as UTC, with month names or
        // numbers and with or without six fractional digits.
        if (!string.IsNullOrEmpty(dateValue) && !string.IsNullOrEmpty(timeValue))
        {
            string combined = dateValue + " " + timeValue;
            string[] formats = ["dd/MMM/yyyy HH:mm:ss.ffffff", "dd/MMM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss.ffffff", "dd/MM/yyyy HH:mm:ss"];
            if (DateTime.TryParseExact(combined, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
            {
                return new HighPrecisionDateTime(parsed, 0);
            }
        }

        string shotDate = ReadString(header, "SHOT_DATE");
        string shotTime = ReadString(header, "SHOT_TIME");
        // Fallback: SHOT_DATE as six digits yyMMdd with year 2000 + yy, and SHOT_TIME starting
        // with HHmmss; digits after the first '_' are a fraction padded or cut to microseconds,
        // e.g. _5 → 500000 µs.
        if (shotDate.Length == 6 && shotTime.Length >= 6 &&
            int.TryParse(shotDate[..2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int yy) &&
            int.TryParse(shotDate.Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int mm) &&
            int.TryParse(shotDate.Substring(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int dd) &&
            int.TryParse(shotTime[..2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hh) &&
            int.TryParse(shotTime.Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int mi) &&
            int.TryParse(shotTime.Substring(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ss))
        {
            int fractionMicroseconds = 0;
            int fractionIndex = shotTime.IndexOf('_');
            if (fractionIndex >= 0 && fractionIndex + 1 < shotTime.Length)
            {
                string fraction = shotTime[(fractionIndex + 1)..];
                if (fraction.Length > 6)
                {
                    fraction = fraction[..6];
                }

                _ = int.TryParse(fraction.PadRight(6, '0'), NumberStyles.Integer, CultureInfo.InvariantCulture, out fractionMicroseconds);
            }

            int year = 2000 + yy;
            return HighPrecisionDateTime.FromComponents(year, mm, dd, hh, mi, ss, fractionMicroseconds);
        }

        // With neither pair usable, the trigger time becomes the current UTC time.
        return HighPrecisionDateTime.UtcNow;
    }

    private static Dictionary<string, string> ReadStringBlock(
        BinaryReader reader,
        byte stringTerminatorSize,
        byte firstStringTerminator,
        byte secondStringTerminator)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        // Each entry is a two-byte length that counts itself, followed by the text; a length of 0
        // ends the block, and a length of 1 or one running past the end of the stream also stops
        // reading.
        while (reader.BaseStream.Position + 2 <= reader.BaseStream.Length)
        {
            ushort tagLength = reader.ReadUInt16();
            if (tagLength == 0 || tagLength < 2 || reader.BaseStream.Position + (tagLength - 2) > reader.BaseStream.Length)
            {
                break;
            }

            string tag = ReadAscii(reader.ReadBytes(tagLength - 2));
            if (tag.Length == 0)
            {
                continue;
            }

            // Entries are split at the first space or tab, and blank entries or ones starting with
            // the separator are skipped. Keys compare case-insensitively, and later duplicates
            // overwrite earlier ones.
            int separator = tag.IndexOfAny([' ', '\t']);
            if (separator <= 0)
            {
                continue;
            }

            string key = tag[..separator].Trim();
            string value = tag[(separator + 1)..];
            value = TrimFieldValue(value, stringTerminatorSize, firstStringTerminator, secondStringTerminator);
            values[key] = value;
        }

        return values;
    }

    private static string TrimFieldValue(
        string value,
        byte stringTerminatorSize,
        byte firstStringTerminator,
        byte secondStringTerminator)
    {
        if (value.Length == 0)
        {
            return value;
        }

        // A two-byte terminator is removed only when both bytes match; otherwise a trailing first
        // terminator alone is removed, then trailing NULs and surrounding whitespace.
        if (stringTerminatorSize == 2 &&
            value.Length >= 2 &&
            value[^2] == firstStringTerminator &&
            value[^1] == secondStringTerminator)
        {
            value = value[..^2];
        }
        else if (value[^1] == firstStringTerminator)
        {
            value = value[..^1];
        }

        return value.TrimEnd('\0').Trim();
    }

    private static string ReadAscii(byte[] bytes)
    {
        string value = Encoding.ASCII.GetString(bytes);
        // NULs are dropped before the tag is split, so padding can't end up inside a key or value.
        return value.Replace("\0", string.Empty, StringComparison.Ordinal);
    }

    private static int ReadInt(Dictionary<string, string> values, string key, int fallback)
    {
        if (values.TryGetValue(key, out string? value))
        {
            // Only the text before the first space is parsed, so "1000 extra" gives 1000; missing
            // or unparseable values return the fallback.
            int marker = value.IndexOf(' ');
            if (int.TryParse(marker >= 0 ? value[..marker] : value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                return parsed;
            }
        }

        return fallback;
    }

    private static double ReadDouble(Dictionary<string, string> values, string key, double fallback)
    {
        if (values.TryGetValue(key, out string? value))
        {
            // Same rule as ReadInt: text before the first space, parsed with the invariant
            // culture, else the fallback.
            int marker = value.IndexOf(' ');
            if (double.TryParse(marker >= 0 ? value[..marker] : value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                return parsed;
            }
        }

        return fallback;
    }

    private static string ReadString(Dictionary<string, string> values, string key)
    {
        // Missing keys give an empty string, which callers treat as absent.
        return values.TryGetValue(key, out string? value) ? value : string.Empty;
    }
}
