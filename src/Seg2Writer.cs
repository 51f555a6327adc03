/*
 * Writes a shot record to disk as a SEG-2 style binary file in three passes over one stream.
 * SaveRecord keeps only traces that have data, writes a file descriptor whose trace pointer table
 * is left as zeros, then writes each trace's descriptor and samples. Length and size fields are
 * first written as zero placeholders and patched later by seeking back. The pointer table at byte
 * 32 is filled last, from the offsets each trace reported. Every block is padded with spaces to a
 * 4-byte boundary, and the string keywords are sorted with NOTE placed last.
 */
using System.Globalization;
using System.Text;
using Seismic.Core;
using static Seismic.Core.FrequentFunctions;

namespace Seismic.Files;

public sealed class Seg2Writer
{
    /// <summary>
    /// Written as the first two bytes of the file. BinaryWriter is little-endian, so 0x55 comes
    /// before 0x3A.
    /// </summary>
    private const ushort FileDescriptorBlockId = 0x3A55;
    /// <summary>
    /// Written as the first two bytes of each trace block.
    /// </summary>
    private const ushort TraceDescriptorBlockId = 0x4422;
    /// <summary>
    /// Divisor used only when the sample type code is 2.
    /// </summary>
    private const double Fixed32Scale = 1.4901162970204707e-06;
    /// <summary>
    /// Holds 32 space bytes so that short space runs go out as one Write call.
    /// </summary>
    private static readonly byte[] SpacePadBuffer = CreateSpacePadBuffer();

    /// <summary>
    /// Returns the same path it was given. FileMode.Create overwrites any existing file. Traces
    /// without data are dropped before anything is written, so the trace count and the pointer
    /// table cover only the traces that are kept.
    /// </summary>
    public string SaveRecord(ShotRecord record, string saveFileName)
    {
        var traces = new List<Trace>();
        foreach (var trace in record.Traces)
        {
            if (trace.HasData)
                traces.Add(trace);
        }

        // Throws before the file is opened, so no empty file is left behind.
        if (traces.Count == 0)
            throw new InvalidOperationException("Cannot save empty shot record");

        using var stream = new FileStream(saveFileName, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        // Writes the file descriptor first, because it reserves the pointer table that
        // WriteTraceOffsets fills in at the end.
        WriteFileDescriptor(writer, traces.Count, BuildFileDescriptorKeywords(record));

        var offsets = new List<uint>(traces.Count);
        foreach (var trace in traces)
            offsets.Add(WriteTrace(writer, trace, record));

        // This must run after every trace is written, because the offsets are only known once the
        // traces are in the file.
        WriteTraceOffsets(writer, offsets);
        return saveFileName;
    }

    private static void WriteFileDescriptor(
        BinaryWriter writer,
        int traceCount,
        List<KeyValuePair<string, string>> keywords)
    {
        writer.Write(FileDescriptorBlockId);
        writer.Write((short)0);

        // The block length at byte 4 is written as zero here and patched once the table size is
        // known.
        var lengthPosition = writer.BaseStream.Position;
        writer.Write((ushort)0);
        writer.Write((ushort)traceCount);
        writer.Write((byte)1);
        writer.Write((byte)0);
        writer.Write((byte)32);
        writer.Write((byte)1);
        writer.Write((byte)10);
        writer.Write((byte)32);
        // The header so far takes 14 bytes. These 18 spaces bring it to 32, where the trace
        // pointer table starts.
        WriteRepeatedByte(writer, 32, 18);
        // Reserves one 4-byte pointer per trace. WriteTraceOffsets overwrites these zeros later.
        for (var index = 0; index < traceCount; index++)
            writer.Write((uint)0);

        PadToBoundary(writer);
        var blockEnd = writer.BaseStream.Position;
        // The patched length is only the pointer table size. For 3 traces the table ends at 44, so
        // the value is 12. The start is already aligned, so the padding above adds nothing.
        PatchUInt16(writer, lengthPosition, checked((ushort)(blockEnd - 32)));

        WriteStringBlock(writer, keywords, 1, (byte)0, (byte)' ');
        PadToBoundary(writer);
    }

    private static uint WriteTrace(BinaryWriter writer, Trace trace, ShotRecord record)
    {
        // The block's start position is returned as its pointer. The checked cast throws if the
        // file has grown past the uint range.
        var traceOffset = checked((uint)writer.BaseStream.Position);
        writer.Write(TraceDescriptorBlockId);

        var lengthPosition = writer.BaseStream.Position;
        writer.Write((ushort)0);

        // This field is later patched with the sample data size in bytes, not the sample count.
        // The count is written in the next field.
        var sampleCountPosition = writer.BaseStream.Position;
        writer.Write((uint)0);
        writer.Write((uint)trace.Samples.Length);

        // Code 4 makes every sample go out as a 32-bit float in the loop below.
        var sampleTypeCode = (byte)4;
        writer.Write(sampleTypeCode);
        // The fixed part reaches 13 bytes, and these 19 spaces bring it to 32 before the strings
        // start.
        WriteRepeatedByte(writer, 32, 19);

        WriteStringBlock(writer, BuildTraceDescriptorKeywords(trace, record), 1, (byte)0, (byte)' ');
        PadToBoundary(writer);

        // The descriptor length includes the strings and padding. The checked cast throws if it
        // exceeds 65535 bytes.
        var traceBlockLength = checked((ushort)(writer.BaseStream.Position - traceOffset));
        PatchUInt16(writer, lengthPosition, traceBlockLength);

        foreach (var sample in trace.Samples)
        {
            if (sampleTypeCode == 2)
                writer.Write((int)(sample / Fixed32Scale));
            else
                writer.Write((float)sample);
        }

        PadToBoundary(writer);
        // The data size is measured from the end of the descriptor to the current position. For
        // 1000 float samples this is 4000.
        var sampleBytes = checked((uint)(writer.BaseStream.Position - (traceOffset + traceBlockLength)));
        PatchUInt32(writer, sampleCountPosition, sampleBytes);

        return traceOffset;
    }

    private static List<KeyValuePair<string, string>> BuildFileDescriptorKeywords(ShotRecord record)
    {
        // The date and time come from the TriggerTime components. The month is given as an
        // upper-case invariant abbreviated name, so the date reads as day, month name and
        // four-digit year separated by slashes.
        record.TriggerTime.DecodeDate(out var year, out var month, out var day);
        record.TriggerTime.DecodeTime(out var hour, out var minute, out var second, out var microsecond);
        var monthName = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month).ToUpperInvariant();

        var keywords = new List<KeyValuePair<string, string>>
        {
            new("ACQUISITION_DATE", string.Format(
                CultureInfo.InvariantCulture,
                "{0:00}/{1}/{2:0000}",
                day,
                monthName,
                year)),
            new("ACQUISITION_TIME", string.Format(
                CultureInfo.InvariantCulture,
                "{0:00}:{1:00}:{2:00}.{3:000000}",
                hour,
                minute,
                second,
                microsecond)),
            new("INSTRUMENT", "SAMPLE_DEVICES_INC"),
            new("TRACE_SORT", "AS_ACQUIRED"),
            new("UNITS", "NONE"),
            new("SHOT_SEQUENCE_NUMBER", record.Ffid.ToString(CultureInfo.InvariantCulture)),
            new("NOTE", string.Empty)
        };

        return keywords;
    }

    private static List<KeyValuePair<string, string>> BuildTraceDescriptorKeywords(Trace trace, ShotRecord record)
    {
        // The interval is the reciprocal of the rate, so 1000 gives 0.001. A rate of zero or less
        // writes 0 instead of dividing.
        var sampleInterval = record.SampleRate > 0 ? 1.0 / record.SampleRate : 0.0;
        const double descalingFactor = 1000.0;

        var keywords = new List<KeyValuePair<string, string>>
        {
            new("CHANNEL_NUMBER", (trace.ChannelNumber + 1).ToString(CultureInfo.InvariantCulture)),
            new("LINE_ID", trace.LineNumber.ToString(CultureInfo.InvariantCulture)),
            new("RECEIVER_STATION_NUMBER", trace.StationNumber.ToString(CultureInfo.InvariantCulture)),
            new("RECEIVER_LOCATION", string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.##} {1:0.##} 0",
                trace.StationNumber / 100.0,
                trace.LineNumber / 100.0)),
            new("SOURCE_LOCATION", "0 0 0"),
            new("RECEIVER_SPECS", trace.DaqNumber.ToString(CultureInfo.InvariantCulture)),
            new("DELAY", (-trace.PretriggerSeconds == 0 ? 0 : -trace.PretriggerSeconds).ToString(
                "0.######",
                CultureInfo.InvariantCulture)),
            new("DESCALING_FACTOR", descalingFactor.ToString("0.##########", CultureInfo.InvariantCulture)),
            new("SAMPLE_INTERVAL", sampleInterval.ToString("0.##########", CultureInfo.InvariantCulture)),
            new("STACK", "1"),
            new("TRACE_TYPE", "SEISMIC_DATA"),
            new("RECEIVER", "GEOPHONE"),
            new("SHOT_SEQUENCE_NUMBER", record.Ffid.ToString(CultureInfo.InvariantCulture))
        };

        // Geometry is added only when both coordinates are present. A missing elevation is written
        // as 0.
        if (trace.Latitude is not null && trace.Longitude is not null)
        {
            keywords.Add(new KeyValuePair<string, string>(
                "RECEIVER_GEOMETRY",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.##########} {1:0.##########} {2:0.##}",
                    trace.Latitude.Value,
                    trace.Longitude.Value,
                    trace.Elevation ?? 0.0)));
        }

        if (!string.IsNullOrEmpty(trace.GpsString))
            keywords.Add(new KeyValuePair<string, string>("GPS_STRING", trace.GpsString));

        // The temperature pair is written only when both values are present and finite.
        if (record.ObjectTemperature is { } objectTemperature
            && record.AmbientTemperature is { } ambientTemperature
            && !double.IsNaN(objectTemperature)
            && !double.IsNaN(ambientTemperature)
            && !double.IsInfinity(objectTemperature)
            && !double.IsInfinity(ambientTemperature))
        {
            keywords.Add(new KeyValuePair<string, string>(
                "TEMPERATURE",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.##} {1:0.##}",
                    objectTemperature,
                    ambientTemperature)));
        }

        // NOTE is always added. A null or empty GPS string leaves nothing after the semicolon, for
        // example "Chan 4(DAQ 2);".
        keywords.Add(new KeyValuePair<string, string>(
            "NOTE",
            string.Format(
                CultureInfo.InvariantCulture,
                "Chan {0}(DAQ {1});{2}",
                trace.ChannelNumber + 1,
                trace.DaqNumber,
                trace.GpsString)));

        return keywords;
    }

    /// <summary>
    /// Only the first terminator byte is written when the terminator size is 1. A zero length field
    /// after the last entry ends the block.
    /// </summary>
    private static void WriteStringBlock(
        BinaryWriter writer,
        List<KeyValuePair<string, string>> keywords,
        byte stringTerminatorSize,
        byte firstStringTerminator,
        byte secondStringTerminator)
    {
        var orderedKeywords = OrderKeywords(keywords);
        foreach (var keyword in orderedKeywords)
            WriteStringField(writer, keyword.Key, keyword.Value, stringTerminatorSize, firstStringTerminator, secondStringTerminator);

        writer.Write((ushort)0);
    }

    private static void WriteStringField(
        BinaryWriter writer,
        string keyword,
        string value,
        byte stringTerminatorSize,
        byte firstStringTerminator,
        byte secondStringTerminator)
    {
        // ASCII encoding replaces non-ASCII characters with '?'.
        var bytes = Encoding.ASCII.GetBytes(keyword + " " + value);
        // The length counts its own 2 bytes, the text and the terminator. "STACK 1" with a 1-byte
        // terminator gives 10.
        var fieldLength = 2 + bytes.Length + stringTerminatorSize;
        if (fieldLength > ushort.MaxValue)
            throw new InvalidOperationException("SEG-2 string field exceeds maximum size.");

        writer.Write((ushort)fieldLength);
        writer.Write(bytes);
        writer.Write(firstStringTerminator);
        if (stringTerminatorSize == 2)
            writer.Write(secondStringTerminator);
    }

    /// <summary>
    /// NOTE is matched without regard to case and kept out of the sort. If several NOTE entries
    /// appear, only the last one survives. All other keys are sorted ordinally.
    /// </summary>
    private static List<KeyValuePair<string, string>> OrderKeywords(List<KeyValuePair<string, string>> keywords)
    {
        var normal = new List<KeyValuePair<string, string>>(keywords.Count);
        var note = new KeyValuePair<string, string>();
        var hasNote = false;

        foreach (var keyword in keywords)
        {
            if (keyword.Key.Equals("NOTE", StringComparison.OrdinalIgnoreCase))
            {
                note = keyword;
                hasNote = true;
            }
            else
            {
                normal.Add(keyword);
            }
        }

        normal.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));
        if (hasNote)
            normal.Add(note);

        return normal;
    }

    private static void PadToBoundary(BinaryWriter writer)
    {
        // Position 45 gives remainder 1, so 3 spaces are added. Aligned positions write nothing.
        var remainder = (int)(writer.BaseStream.Position % 4L);
        if (remainder == 0)
            return;

        var padCount = 4 - remainder;
        WriteRepeatedByte(writer, 32, padCount);
    }

    private static byte[] CreateSpacePadBuffer()
    {
        var buffer = new byte[32];
        for (var index = 0; index < buffer.Length; index++)
            buffer[index] = 32;
        return buffer;
    }

    private static void WriteRepeatedByte(BinaryWriter writer, byte value, int count)
    {
        // Runs of spaces up to 32 bytes come from the shared buffer. Any other run is written one
        // byte at a time.
        if (value == 32 && count <= SpacePadBuffer.Length)
        {
            writer.Write(SpacePadBuffer, 0, count);
            return;
        }

        for (var index = 0; index < count; index++)
            writer.Write(value);
    }

    /// <summary>
    /// This and PatchUInt32 restore the original position, so later writes continue at the end of
    /// the file.
    /// </summary>
    private static void PatchUInt16(BinaryWriter writer, long offset, ushort value)
    {
        var current = writer.BaseStream.Position;
        writer.BaseStream.Position = offset;
        writer.Write(value);
        writer.BaseStream.Position = current;
    }

    private static void PatchUInt32(BinaryWriter writer, long offset, uint value)
    {
        var current = writer.BaseStream.Position;
        writer.BaseStream.Position = offset;
        writer.Write(value);
        writer.BaseStream.Position = current;
    }

    /// <summary>
    /// Writes one offset per trace, in write order, into the table reserved at byte 32. The
    /// position is restored afterwards.
    /// </summary>
    private static void WriteTraceOffsets(BinaryWriter writer, List<uint> offsets)
    {
        var current = writer.BaseStream.Position;
        writer.BaseStream.Position = 32;
        foreach (var offset in offsets)
            writer.Write(offset);
        writer.BaseStream.Position = current;
    }
}
