using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Reads a demultiplexed SEG-D record (revision 1 to 2.1, big-endian) into one shot record: the
/// general headers and channel set descriptors, then every trace to the end of the file.
/// </summary>
public sealed class SegdRecordReader
{
    private const int BlockSize = 32;
    private const int TraceHeaderSize = 20;

    public ShotRecord LoadRecord(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("SEG-D file not found.", filePath);
        }

        return Parse(File.ReadAllBytes(filePath));
    }

    private static ShotRecord Parse(byte[] data)
    {
        // The high nibble of byte 11 counts the general header blocks after the first.
        int generalHeaderBlocks = data.Length < BlockSize ? 1 : 1 + (data[11] >> 4);
        if (data.Length < generalHeaderBlocks * BlockSize)
        {
            throw new InvalidDataException("Invalid SEG-D file: missing general header.");
        }

        // FFFF in the BCD file number means the 24-bit binary number in general header block 2.
        int fileNumber = data[0] == 0xFF && data[1] == 0xFF ? ReadUInt24(data, BlockSize) : ReadBcd(data, 0, 4);
        int formatCode = ReadBcd(data, 2, 4);
        if (formatCode is not (8058 or 8036 or 8038))
        {
            throw new InvalidDataException($"Unsupported SEG-D sample format code {formatCode}.");
        }

        int bytesPerSample = formatCode == 8036 ? 3 : 4;

        // The day of year is the low nibble of byte 11 followed by the two digits of byte 12.
        int dayOfYear = (data[11] & 0x0F) * 100 + ReadBcd(data, 12, 2);
        DateTime triggerTime = new DateTime(2000 + ReadBcd(data, 10, 2), 1, 1, 0, 0, 0, DateTimeKind.Utc)
            .AddDays(dayOfYear - 1)
            .AddHours(ReadBcd(data, 13, 2))
            .AddMinutes(ReadBcd(data, 14, 2))
            .AddSeconds(ReadBcd(data, 15, 2));

        // The base scan interval is in sixteenths of a millisecond, so 32 gives 500 Hz.
        int sampleRate = data[22] > 0 ? (int)Math.Round(16000.0 / data[22]) : 0;
        int channelSetsPerScanType = ReadBcd(data, 28, 2);
        int channelSetCount = ReadBcd(data, 27, 2) * channelSetsPerScanType;
        int skippedBlocks = ReadBlockCount(data, 29, 3) + ReadBlockCount(data, 30, 5) + ReadBlockCount(data, 31, 7);

        int channelSetOffset = generalHeaderBlocks * BlockSize;
        int position = channelSetOffset + (channelSetCount + skippedBlocks) * BlockSize;
        if (data.Length < position)
        {
            throw new InvalidDataException("Invalid SEG-D file: headers are cut short.");
        }

        ShotRecord record = new()
        {
            Ffid = fileNumber,
            SampleRate = sampleRate,
            TriggerTime = new HighPrecisionDateTime(triggerTime, 0),
            Traces = []
        };

        while (position + TraceHeaderSize <= data.Length)
        {
            int scanType = ReadBcd(data, position + 2, 2);
            int channelSet = ReadBcd(data, position + 3, 2);
            int traceNumber = ReadBcd(data, position + 4, 4);
            int extensionCount = data[position + 9];
            int extensionOffset = position + TraceHeaderSize;
            position = extensionOffset + extensionCount * BlockSize;
            if (position > data.Length)
            {
                break;
            }

            int sampleCount = extensionCount > 0 ? ReadUInt24(data, extensionOffset + 7) : 0;
            if (sampleCount == 0)
            {
                // Without a count in the extension, the channel set's length in 2 ms units and
                // the record's rate give the count, e.g. 0 to 500 (1 s) at 500 Hz is 500 samples.
                int channelSetIndex = (scanType - 1) * channelSetsPerScanType + channelSet - 1;
                if (channelSetIndex < 0 || channelSetIndex >= channelSetCount)
                {
                    throw new InvalidDataException($"SEG-D trace {traceNumber} names an unknown channel set.");
                }

                int descriptor = channelSetOffset + channelSetIndex * BlockSize;
                int lengthMs = (ReadUInt16(data, descriptor + 4) - ReadUInt16(data, descriptor + 2)) * 2;
                sampleCount = Math.Max(0, (int)Math.Round(lengthMs * sampleRate / 1000.0));
            }

            // A trace whose data runs past the end of the file ends the read; earlier traces stay.
            if (position + (long)sampleCount * bytesPerSample > data.Length)
            {
                break;
            }

            double[] samples = new double[sampleCount];
            for (int index = 0; index < sampleCount; index++, position += bytesPerSample)
            {
                samples[index] = formatCode switch
                {
                    8058 => BitConverter.Int32BitsToSingle(ReadInt32(data, position)),
                    8036 => ReadInt24(data, position),
                    _ => ReadInt32(data, position)
                };
            }

            Trace trace = new()
            {
                ChannelNumber = traceNumber - 1,
                LineNumber = extensionCount > 0 ? ReadInt24(data, extensionOffset) : 0,
                StationNumber = extensionCount > 0 ? ReadInt24(data, extensionOffset + 3) : 0,
                Samples = samples
            };

            SeismicFileHelpers.PopulateTraceMetrics(trace);
            record.Traces.Add(trace);
            record.Samples = Math.Max(record.Samples, samples.Length);
        }

        SeismicFileHelpers.CompleteRecord(record);
        return record;
    }

    /// <summary>
    /// A count of FF in general header block 1 means the binary count in general header block 2.
    /// </summary>
    private static int ReadBlockCount(byte[] data, int offset, int secondBlockOffset)
        => data[offset] == 0xFF ? ReadUInt16(data, BlockSize + secondBlockOffset) : ReadBcd(data, offset, 2);

    /// <summary>
    /// Reads the given number of BCD digits, high nibble first, e.g. 0x80 0x58 gives 8058.
    /// </summary>
    private static int ReadBcd(byte[] data, int offset, int digits)
    {
        int value = 0;
        for (int index = 0; index < digits; index++)
        {
            byte pair = data[offset + index / 2];
            value = value * 10 + (index % 2 == 0 ? pair >> 4 : pair & 0x0F);
        }

        return value;
    }

    private static int ReadUInt16(byte[] data, int offset)
        => (data[offset] << 8) | data[offset + 1];

    private static int ReadUInt24(byte[] data, int offset)
        => (data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2];

    /// <summary>
    /// Two's complement: 0xFFFFFF gives -1.
    /// </summary>
    private static int ReadInt24(byte[] data, int offset)
        => (ReadUInt24(data, offset) << 8) >> 8;

    private static int ReadInt32(byte[] data, int offset)
        => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
}
