using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// SEG-Y file writer that creates industry-standard seismic data files.
/// Supports the SEG-Y Revision 1.0 format for direct compatibility with seismic processing software.
/// </summary>
public sealed class SegyWriter
{
    private const int TextHeaderSize = 3200;
    private const int BinaryHeaderSize = 400;
    private const int TraceHeaderSize = 240;
    private const int BinaryHeaderSampleCountOffset = 20;
    private const int BinaryHeaderNumSamplesLongOffset = 62;
    private const int TraceHeaderSampleCountOffset = 114;
    private const int TraceHeaderNumSamplesLongOffset = 196;

    /// <summary>
    /// Saves record.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="saveFileName">The save file name.</param>
    /// <returns>The result produced by the operation.</returns>
    public string SaveRecord(ShotRecord record, string saveFileName)
    {
        // Throws only when the record has no traces at all; a record with traces that all lack
        // data still gets a file containing headers and no traces.
        if (record.Traces.Count == 0)
        {
            throw new InvalidOperationException("Cannot save empty shot record");
        }

        using var fileStream = new FileStream(saveFileName, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(fileStream);

        // Write headers
        WriteTextHeader(writer, record);
        WriteBinaryHeader(writer, record);

        // Write trace data
        foreach (var trace in record.Traces)
        {
            // Traces without data are skipped, so the trace count written in the headers uses
            // NonEmptyTraces to match the traces actually written.
            if (!trace.HasData)
            {
                continue;
            }

            WriteTraceWithHeader(writer, trace, record);
        }

        return saveFileName;
    }

    private static void WriteTextHeader(BinaryWriter writer, ShotRecord record)
    {
        var header = new System.Text.StringBuilder();

        // SEG-Y text header format - 40 cards of 80 characters each, with no line breaks
        header.Append("C 1 CLIENT: DORDENIX Seismic Data Acquisition System".PadRight(80));
        header.Append($"C 2 SHOT ID: {record.Ffid}".PadRight(80));
        header.Append($"C 3 DATE: {record.TriggerTime.GetDateString()} TIME: {record.TriggerTime.GetTimeStringUsec()}".PadRight(80));
        header.Append($"C 4 SAMPLE RATE: {record.SampleRate} Hz".PadRight(80));
        header.Append($"C 5 SAMPLES PER TRACE: {record.Samples}".PadRight(80));
        header.Append($"C 6 TRACE COUNT: {record.NonEmptyTraces}".PadRight(80));
        header.Append("C 7 ".PadRight(80));
        header.Append("C 8 DATA FORMAT: IEEE 32-BIT FLOATING POINT".PadRight(80));
        header.Append("C 9 ".PadRight(80));
        header.Append("C10 CREATED BY: DORDENIX".PadRight(80));
        header.Append($"C11 CREATED ON: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC".PadRight(80));

        // Fill remaining lines (12-40) with blank lines
        for (var lineNum = 12; lineNum <= 40; lineNum++)
        {
            header.Append($"C{lineNum,2} ".PadRight(80));
        }

        var headerText = header.ToString();
        // The header text is cut to 3200 characters and then padded with spaces, so the file's
        // trace data always starts at byte 3600.
        var bytes = System.Text.Encoding.ASCII.GetBytes(headerText[..Math.Min(headerText.Length, TextHeaderSize)]);
        writer.Write(bytes);

        // Pad to full 3200 bytes
        for (var index = bytes.Length; index < TextHeaderSize; index++)
        {
            writer.Write((byte)' ');
        }
    }

    private static void WriteBinaryHeader(BinaryWriter writer, ShotRecord record)
    {
        var binaryHeader = new byte[BinaryHeaderSize];

        WriteInt32BigEndian(binaryHeader, 0, 1); // Job ID
        WriteInt32BigEndian(binaryHeader, 4, 1); // Line number
        WriteInt32BigEndian(binaryHeader, 8, 1); // Reel number

        WriteInt16BigEndian(binaryHeader, 12, (short)record.NonEmptyTraces); // Traces per shot
        // Sample interval in microseconds, using integer division; for example 4000 Hz gives 250,
        // while 3000 Hz gives 333 and cannot round-trip exactly to the rate.
        WriteInt16BigEndian(binaryHeader, 16, record.SampleRate > 0 ? (short)(1_000_000 / record.SampleRate) : (short)0); // Sample interval

        // A count above 65535 does not fit the 16-bit field, so that field is written as 0 and the
        // 32-bit field at offset 62 holds the count; SegyReader checks these fields in the same
        // order.
        if (record.Samples > ushort.MaxValue)
        {
            WriteInt16BigEndian(binaryHeader, BinaryHeaderSampleCountOffset, 0);
            WriteInt32BigEndian(binaryHeader, BinaryHeaderNumSamplesLongOffset, record.Samples);
        }
        else
        {
            WriteInt16BigEndian(binaryHeader, BinaryHeaderSampleCountOffset, (short)record.Samples);
            WriteInt32BigEndian(binaryHeader, BinaryHeaderNumSamplesLongOffset, 0);
        }

        // The writer always uses code 5 and writes samples as floats; SegyReader reads every code
        // other than 2 as a float.
        const short formatCode = 5; // IEEE 32-bit floating point (IEEE Big-endian)
        WriteInt16BigEndian(binaryHeader, 24, formatCode);

        // Revision 1 markers
        WriteInt16BigEndian(binaryHeader, 300, 256); // SEG-Y revision major/minor (1.0)
        WriteInt16BigEndian(binaryHeader, 302, 1);   // Fixed-length trace flag

        writer.Write(binaryHeader);
    }

    private static void WriteTraceWithHeader(BinaryWriter writer, Trace trace, ShotRecord record)
    {
        var traceHeader = new byte[TraceHeaderSize];

        // Trace sequence and line numbers
        WriteInt32BigEndian(traceHeader, 0, trace.ChannelNumber + 1);
        WriteInt32BigEndian(traceHeader, 8, record.Ffid);
        // Offset 12 is written from the channel number, and SegyReader reads it back as
        // DaqRecordNumber.
        WriteInt32BigEndian(traceHeader, 12, trace.ChannelNumber + 1);

        // Shot and channel numbers
        WriteInt32BigEndian(traceHeader, 16, trace.StationNumber);
        WriteInt32BigEndian(traceHeader, 20, trace.LineNumber);
        traceHeader[56] = (byte)trace.SourceId; // Source identifier

        // Sample count
        var sampleCount = trace.Samples.Length;
        if (sampleCount > ushort.MaxValue)
        {
            WriteInt16BigEndian(traceHeader, TraceHeaderSampleCountOffset, 0);
            WriteInt32BigEndian(traceHeader, TraceHeaderNumSamplesLongOffset, sampleCount);
        }
        else
        {
            WriteInt16BigEndian(traceHeader, TraceHeaderSampleCountOffset, (short)sampleCount);
            WriteInt32BigEndian(traceHeader, TraceHeaderNumSamplesLongOffset, 0);
        }

        // Sample interval in microseconds
        WriteInt16BigEndian(traceHeader, 116, record.SampleRate > 0 ? (short)(1_000_000 / record.SampleRate) : (short)0);

        // Time information using high precision datetime
        var trigger = record.TriggerTime;
        WriteInt16BigEndian(traceHeader, 156, (short)trigger.DateTime.Year);
        WriteInt16BigEndian(traceHeader, 158, (short)trigger.DayOfYear());
        WriteInt16BigEndian(traceHeader, 160, (short)trigger.DateTime.Hour);
        WriteInt16BigEndian(traceHeader, 162, (short)trigger.DateTime.Minute);
        WriteInt16BigEndian(traceHeader, 164, (short)trigger.DateTime.Second);

        // Store microsecond precision in the trace header microseconds field (byte 232)
        WriteInt32BigEndian(traceHeader, 232, (int)(trigger.Microseconds % 1_000_000));

        // The value 2 at offset 118 and the value 3 at offset 28 are not read back by SegyReader.
        WriteInt16BigEndian(traceHeader, 118, 2);
        WriteInt16BigEndian(traceHeader, 120, (short)trace.GainDb);
        if (!trace.HasData)
        {
            WriteInt16BigEndian(traceHeader, 28, 3);
        }

        // Seismic-specific values
        WriteInt16BigEndian(traceHeader, 104, (short)(trace.PretriggerSeconds * 1000)); // Lag time
        WriteInt16BigEndian(traceHeader, 212, (short)trace.DaqNumber); // DAQ card number
        // SegyReader reads this offset back into ChannelNumber.
        WriteInt32BigEndian(traceHeader, 24, trace.ChannelNumber + 1); // Trace number within the ensemble

        // Coordinate units and scaler
        WriteInt16BigEndian(traceHeader, 88, 1); // Coordinate units
        // A scaler of -10000 means each stored value is divided by 10000; for example 45.12345
        // degrees is stored as 451234, because the cast truncates.
        WriteInt16BigEndian(traceHeader, 70, -10000); // Scaler for lat/long

        // Receiver location
        if (trace.Latitude.HasValue && trace.Longitude.HasValue)
        {
            WriteInt32BigEndian(traceHeader, 72, (int)(trace.Longitude.Value * 10_000));
            WriteInt32BigEndian(traceHeader, 76, (int)(trace.Latitude.Value * 10_000));

            // Also store source coordinates (same as receiver for single-channel records)
            WriteInt32BigEndian(traceHeader, 80, (int)(trace.Longitude.Value * 10_000));
            WriteInt32BigEndian(traceHeader, 84, (int)(trace.Latitude.Value * 10_000));
        }

        writer.Write(traceHeader);

        // Write trace data as 32-bit IEEE floating point
        foreach (var value in trace.Samples)
        {
            WriteSingleBigEndian(writer, (float)value);
        }
    }

    private static void WriteInt16BigEndian(byte[] buffer, int offset, short value)
    {
        buffer[offset] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 1] = (byte)(value & 0xFF);
    }

    private static void WriteInt32BigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)((value >> 24) & 0xFF);
        buffer[offset + 1] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 3] = (byte)(value & 0xFF);
    }

    private static void WriteSingleBigEndian(BinaryWriter writer, float value)
    {
        var raw = new FloatInt32Union { SingleValue = value }.Int32Value;
        writer.Write((byte)((raw >> 24) & 0xFF));
        writer.Write((byte)((raw >> 16) & 0xFF));
        writer.Write((byte)((raw >> 8) & 0xFF));
        writer.Write((byte)(raw & 0xFF));
    }
}
