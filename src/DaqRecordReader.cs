/*
 * Turns a DAT file made of fixed 512-byte blocks into a ShotRecord with one scaled trace per
 * active channel. Parse walks the blocks in order, and a start packet builds a ParsedDatRecord
 * that holds the header metadata and one slot per expected sequence number. Each later data,
 * pretrigger, end, aux or geometry packet is checked against that record number and filed into its
 * slot, and aux and geometry payloads update line and station metadata as they arrive. After the
 * last block, ToShotRecord joins the raw sample payloads in sequence order, decodes them as
 * interleaved signed 24-bit words and scales each by gain and calibration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Reads binary DaqBuilder DAT records into a <see cref="ShotRecord"/>.
/// </summary>
public sealed class DaqRecordReader
{
    /// <summary>
    /// Each block is 512 bytes: a 2-byte packet size followed by up to 510 bytes of packet.
    /// </summary>
    private const int BlockSize = 512;
    private const int BlockHeaderSize = 2;
    internal const double Daq3MaxAmplitude = 3.58;
    private const double Daq2MaxAmplitude = 12.5;
    /// <summary>
    /// Volts per ADC count: the DAQ3 full-scale amplitude divided by 2^23, the magnitude range of
    /// the signed 24-bit words decoded below.
    /// </summary>
    private const double AdcScale = Daq3MaxAmplitude / 8388608.0;

    /// <summary>
    /// Packet type codes, read from the first byte after each block header.
    /// </summary>
    private const byte DataStartCommand = 128;
    private const byte DataCommand = 129;
    private const byte DataEndCommand = 130;
    private const byte DataPretrigCommand = 131;
    private const byte AuxDataCommand = 132;
    private const byte DataGeometryCommand = 135;

    /// <summary>
    /// Validates the path, reads the whole file into memory and hands it to Parse; format problems
    /// surface as InvalidDataException.
    /// </summary>
    public ShotRecord LoadRecord(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path is required.", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("DAT file not found.", filePath);

        byte[] bytes = File.ReadAllBytes(filePath);
        return Parse(bytes);
    }

    private static ShotRecord Parse(byte[] datFileBytes)
    {
        if (datFileBytes == null) throw new ArgumentNullException(nameof(datFileBytes));
        if (datFileBytes.Length == 0) throw new InvalidDataException("DAT file is empty.");
        // The fixed-stride block offsets below assume whole blocks, so a file with a partial
        // trailing block is rejected before any parsing.
        if (datFileBytes.Length % BlockSize != 0)
            throw new InvalidDataException($"DAT file size must be a multiple of {BlockSize} bytes.");

        ParsedDatRecord? parsed = null;
        int blockCount = datFileBytes.Length / BlockSize;

        for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
        {
            int blockOffset = blockIndex * BlockSize;
            // BitConverter reads the size in the machine's native byte order.
            ushort packetSize = BitConverter.ToUInt16(datFileBytes, blockOffset);
            // A zero size marks an unused block, which is skipped without looking at its contents.
            if (packetSize == 0)
                continue;

            if (packetSize > BlockSize - BlockHeaderSize)
                throw new InvalidDataException($"Invalid packet size {packetSize} in block {blockIndex}. Maximum allowed is {BlockSize - BlockHeaderSize}.");

            int packetOffset = blockOffset + BlockHeaderSize;
            byte command = datFileBytes[packetOffset];

            // A start packet always creates a fresh record, so packets gathered before a second
            // start packet are discarded.
            if (command == DataStartCommand)
            {
                parsed = ParseDataStartPacket(datFileBytes, packetOffset, packetSize, blockIndex);
                continue;
            }

            // Unknown command bytes are skipped rather than rejected.
            if (command != DataCommand && command != DataEndCommand && command != DataPretrigCommand && command != AuxDataCommand && command != DataGeometryCommand)
                continue;

            if (parsed == null)
                throw new InvalidDataException($"Data packet encountered before DATA_START in block {blockIndex}.");

            // Common header layout: command at +0, record number at +6, this packet's sequence
            // number at +10, last sequence number at +14, payload from +18.
            if (packetSize < 19)
                throw new InvalidDataException($"Packet in block {blockIndex} is too short ({packetSize} bytes).");

            uint recordNumber = BitConverter.ToUInt32(datFileBytes, packetOffset + 6);
            if (parsed.RecordNumber != recordNumber)
                throw new InvalidDataException($"Record number mismatch in block {blockIndex}. Expected {parsed.RecordNumber}, got {recordNumber}.");

            uint sequenceNumber = BitConverter.ToUInt32(datFileBytes, packetOffset + 10);
            uint lastSequenceNumber = BitConverter.ToUInt32(datFileBytes, packetOffset + 14);
            // Example: a packet size of 100 gives 81 payload bytes copied from packetOffset + 18;
            // a size of exactly 19 gives an empty payload.
            int payloadLength = packetSize - 19;
            byte[] payload = Array.Empty<byte>();

            if (payloadLength > 0)
            {
                payload = new byte[payloadLength];
                Buffer.BlockCopy(datFileBytes, packetOffset + 18, payload, 0, payloadLength);
            }

            // The record decides where the payload goes and silently drops out-of-range or
            // repeated sequence numbers.
            parsed.AddPacket(sequenceNumber, lastSequenceNumber, payload, command);
        }

        if (parsed == null)
            throw new InvalidDataException("No DATA_START packet was found in DAT file.");

        return parsed.ToShotRecord();
    }

    /// <summary>
    /// Each optional field group is read only when the packet is long enough to hold it, so shorter
    /// packets keep the defaults: 500 Hz, zero channels and samples, and empty GPS text. Channel
    /// count, sampling code, sample count and gain words are big-endian through the Reversed
    /// helpers; the other fields use BitConverter's native order.
    /// </summary>
    private static ParsedDatRecord ParseDataStartPacket(byte[] data, int offset, int packetSize, int blockIndex)
    {
        if (packetSize < 18)
            throw new InvalidDataException($"DATA_START packet in block {blockIndex} is too short ({packetSize} bytes).");

        uint daqNumber = BitConverter.ToUInt32(data, offset + 2);
        uint recordNumber = BitConverter.ToUInt32(data, offset + 6);
        // Sequence numbering starts at 1, with the start packet itself in the first slot; the end
        // comes from the last-sequence field at +14.
        uint startSequence = 1;
        uint endSequence = BitConverter.ToUInt32(data, offset + 14);

        int channelCount = 0;
        int samples = 0;
        int sampleRate = 500;
        ushort auxChannels = 0;
        string gpsString = string.Empty;
        uint shotId = 0;
        int shotDate = 0;
        int shotTime = 0;

        // 48 bytes covers the channel count at +40, the sampling-period code at +42 and the sample
        // count at +44.
        if (packetSize >= 48)
        {
            channelCount = ReadUInt16Reversed(data, offset + 40);
            ushort samplingPeriod = ReadUInt16Reversed(data, offset + 42);
            samples = (int)ReadUInt32Reversed(data, offset + 44);
            sampleRate = DecodeSampleRate(samplingPeriod);
        }

        if (packetSize >= 62)
        {
            // The 16-bit value at +54 is passed to the record as its trigger delay in samples.
            auxChannels = ReadUInt16Reversed(data, offset + 54);
        }

        ushort[] gainWords = Array.Empty<ushort>();
        double[] calibs = Array.Empty<double>();

        // 110 bytes covers 24 gain words from +62 to +109; no more than 24 are read even when more
        // channels are declared.
        if (packetSize >= 110 && channelCount > 0)
        {
            int gainCount = Math.Min(channelCount, 24);
            gainWords = new ushort[gainCount];
            for (int i = 0; i < gainCount; i++)
            {
                gainWords[i] = ReadUInt16Reversed(data, offset + 62 + i * 2);
            }
        }

        // Calibration constants (offset 182, 24 units of 4-byte microvolt values scaled to Volts)
        if (packetSize >= 278 && channelCount > 0)
        {
            int calibCount = Math.Min(channelCount, 24);
            calibs = new double[calibCount];
            for (int i = 0; i < calibCount; i++)
            {
                int microvolt = BitConverter.ToInt32(data, offset + 182 + i * 4);
                calibs[i] = microvolt * 1E-6;
            }
        }

        // 478 bytes covers the 200-byte ASCII GPS field at +278; text from the first NUL onward is
        // dropped.
        if (packetSize >= 478)
        {
            gpsString = Encoding.ASCII.GetString(data, offset + 278, 200);
            int zero = gpsString.IndexOf('\0');
            if (zero >= 0)
                gpsString = gpsString.Substring(0, zero);
        }

        if (packetSize >= 490)
        {
            shotId = BitConverter.ToUInt32(data, offset + 478);
            shotDate = (int)BitConverter.ToUInt32(data, offset + 482);
            shotTime = (int)BitConverter.ToUInt32(data, offset + 486);
        }

        // The version word at +24 picks the amplitude scale in ToShotRecord; it is 0 when the
        // packet is shorter than 28 bytes.
        ushort parsedVersion = packetSize >= 28 ? BitConverter.ToUInt16(data, offset + 24) : (ushort)0;

        DateTime? preciseTrigger = null;
        // Bytes +494 to +500 hold second, minute, hour, day, month and a 16-bit year; the 32-bit
        // count at +490 is divided by 100 and added as ticks.
        if (packetSize >= 504)
        {
            uint idcnt = BitConverter.ToUInt32(data, offset + 490);
            // An impossible date or time leaves preciseTrigger null, so ToShotRecord falls back to
            // ShotDate and ShotTime.
            try
            {
                preciseTrigger = new DateTime(
                    BitConverter.ToUInt16(data, offset + 499),
                    data[offset + 498],
                    data[offset + 497],
                    data[offset + 496],
                    data[offset + 495],
                    data[offset + 494],
                    DateTimeKind.Utc
                ).AddTicks(idcnt / 100);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Ignore invalid timestamps
            }
        }

        // Determine active channels
        int[] activeChannelsIds = Array.Empty<int>();
        int[] parsedGains = Array.Empty<int>();
        double[] parsedCalibs = Array.Empty<double>();
        int activeChannels = 0;

        if (channelCount > 0)
        {
            var activeIdList = new List<int>();
            var gainList = new List<int>();
            var calibList = new List<double>();

            // With 24 or fewer channels, only channels whose gain word is nonzero are kept, and
            // their positions become the channel mapping; for example, gain words [3, 0, 5] give
            // mapping [0, 2] with gains [100, 4].
            if (gainWords.Length > 0 && channelCount <= 24)
            {
                for (int i = 0; i < gainWords.Length; i++)
                {
                    if (gainWords[i] != 0)
                    {
                        activeIdList.Add(i);
                        // Only the low byte of each gain word is decoded.
                        gainList.Add(DecodeGain((byte)gainWords[i]));
                        calibList.Add(i < calibs.Length ? calibs[i] : 0.0);
                    }
                }
            }

            if (activeIdList.Count > 0)
            {
                activeChannelsIds = activeIdList.ToArray();
                parsedGains = gainList.ToArray();
                parsedCalibs = calibList.ToArray();
                activeChannels = activeChannelsIds.Length;
            }
            else
            {
                // Fallback when no gain word is nonzero, none were read, or more than 24 channels
                // are declared: every declared channel is kept in order. Each gets gain 1 unless
                // it has a nonzero gain word, and calibration 0 when none was read; the mapping
                // stays empty.
                activeChannels = channelCount;
                parsedGains = new int[activeChannels];
                parsedCalibs = new double[activeChannels];
                for (int i = 0; i < activeChannels; i++)
                {
                    int gain = 1;
                    if (i < gainWords.Length && gainWords[i] > 0)
                    {
                        gain = DecodeGain((byte)gainWords[i]);
                    }
                    parsedGains[i] = gain;
                    if (i < calibs.Length)
                    {
                        parsedCalibs[i] = calibs[i];
                    }
                }
            }
        }

        var parsed = new ParsedDatRecord(
            daqNumber: (int)daqNumber,
            recordNumber: recordNumber,
            samples: samples,
            channelCount: activeChannels,
            sampleRate: sampleRate,
            triggerDelaySamples: auxChannels,
            gpsString: gpsString,
            shotId: shotId,
            shotDate: shotDate,
            shotTime: shotTime,
            channelMapping: activeChannelsIds,
            channelGains: parsedGains,
            channelCalibrations: parsedCalibs
        )
        {
            DaqVersion = parsedVersion,
            PreciseTriggerTime = preciseTrigger
        };

        // Creates one empty slot per expected sequence number so later packets can be placed by
        // index.
        parsed.StartNewRecord(startSequence, endSequence);
        return parsed;
    }

    /// <summary>
    /// Most significant byte first: bytes 0x01 0x02 give 0x0102 = 258.
    /// </summary>
    private static ushort ReadUInt16Reversed(byte[] data, int offset)
        => (ushort)((data[offset] << 8) | data[offset + 1]);

    private static uint ReadUInt32Reversed(byte[] data, int offset)
        => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];

    /// <summary>
    /// Codes 0, 0xFFFF and 0xFEFF map to fixed rates; any other code divides 16000 by it, so 32
    /// gives 500 Hz.
    /// </summary>
    private static int DecodeSampleRate(ushort sampleRateCode)
    {
        return sampleRateCode switch
        {
            0 => 48000,
            0xFFFF => 32000,
            0xFEFF => 64000,
            _ => (int)Math.Round(16000.0 / sampleRateCode)
        };
    }

    /// <summary>
    /// Maps a gain code to a linear factor, so code 3 gives 100; unlisted codes, including 0 and 1,
    /// give unity gain.
    /// </summary>
    private static int DecodeGain(byte gainCode)
    {
        return gainCode switch
        {
            2 => 10,
            3 => 100,
            4 => 1000,
            5 => 4,
            6 => 16,
            7 => 64,
            8 => 256,
            _ => 1
        };
    }

    /// <summary>
    /// Converts linear gain to whole decibels: 100 gives 40 dB and 4 gives round(12.04) = 12; gains
    /// of 1 or less give 0.
    /// </summary>
    private static int GainToDb(int gain)
    {
        if (gain <= 1) return 0;
        return (int)Math.Round(20 * Math.Log10(gain));
    }

    /// <summary>
    /// Reads three bytes most significant first and sign-extends bit 23: FF FF FE becomes 0xFFFFFE,
    /// then 0xFFFFFFFE, which is -2.
    /// </summary>
    private static int DecodePackedSigned24(byte[] buffer, int offset)
    {
        int value = (buffer[offset] << 16) | (buffer[offset + 1] << 8) | buffer[offset + 2];
        if ((value & 0x800000) != 0)
        {
            value |= unchecked((int)0xFF000000);
        }
        return value;
    }

    /// <summary>
    /// Holds one record's header metadata and its packets, slotted by sequence number, until
    /// ToShotRecord builds the result.
    /// </summary>
    private sealed class ParsedDatRecord
    {
        /// <summary>
        /// Sequence range mapped onto the slot lists: slot index = sequence number −
        /// _startSequence.
        /// </summary>
        private uint _startSequence;
        private uint _endSequence;

        public int DaqNumber { get; }
        public uint RecordNumber { get; }
        public int Samples { get; }
        public int ChannelCount { get; }
        public int SampleRate { get; }
        public int TriggerDelaySamples { get; }
        public string GpsString { get; }
        public uint ShotId { get; }
        public int ShotDate { get; }
        public int ShotTime { get; }
        public int[] ChannelMapping { get; }
        public int[] ChannelGains { get; }
        public double[] ChannelCalibrations { get; }

        // Metadata parsed from geometry/aux packets
        public int LineNumber { get; private set; }
        /// <summary>
        /// Station per channel, filled by geometry packets; stays zero where none arrived.
        /// </summary>
        public int[] Stations { get; private set; }
        public ushort DaqVersion { get; set; }
        public DateTime? PreciseTriggerTime { get; set; }

        /// <summary>
        /// Parallel lists indexed by slot; a null payload or null command marks a sequence number
        /// that has not arrived yet.
        /// </summary>
        private readonly List<byte[]> _packetPayloads = new List<byte[]>();
        private readonly List<byte?> _packetCommands = new List<byte?>();

        public ParsedDatRecord(
            int daqNumber,
            uint recordNumber,
            int samples,
            int channelCount,
            int sampleRate,
            int triggerDelaySamples,
            string gpsString,
            uint shotId,
            int shotDate,
            int shotTime,
            int[] channelMapping,
            int[] channelGains,
            double[] channelCalibrations)
        {
            DaqNumber = daqNumber;
            RecordNumber = recordNumber;
            Samples = samples;
            ChannelCount = channelCount;
            SampleRate = sampleRate;
            TriggerDelaySamples = triggerDelaySamples;
            GpsString = gpsString;
            ShotId = shotId;
            ShotDate = shotDate;
            ShotTime = shotTime;
            ChannelMapping = channelMapping;
            ChannelGains = channelGains;
            ChannelCalibrations = channelCalibrations;
            Stations = new int[channelCount];
        }

        /// <summary>
        /// Clears earlier packets and creates endSequence − startSequence + 1 empty slots; an end
        /// below the start leaves no slots. Range 1..5 gives five slots, and slot 0 is pre-filled
        /// as the start packet with an empty payload.
        /// </summary>
        public void StartNewRecord(uint startSequence, uint endSequence)
        {
            _startSequence = startSequence;
            _endSequence = endSequence;

            _packetPayloads.Clear();
            _packetCommands.Clear();

            if (endSequence >= startSequence)
            {
                int packetCount = (int)(endSequence - startSequence + 1);
                for (int i = 0; i < packetCount; i++)
                {
                    _packetPayloads.Add(null!);
                    _packetCommands.Add(null);
                }
            }

            if (startSequence == 1 && _packetPayloads.Count > 0)
            {
                _packetPayloads[0] = Array.Empty<byte>();
                _packetCommands[0] = DataStartCommand;
            }
        }

        /// <summary>
        /// The first packet for a slot wins; later duplicates and out-of-range sequence numbers are
        /// dropped without error.
        /// </summary>
        public void AddPacket(uint sequenceNumber, uint lastSequenceNumber, byte[] payload, byte command)
        {
            // When the start packet declared at most one packet, a data packet's last-sequence
            // field widens the range: an end of 1 and a last sequence of 8 grows the lists to 8
            // slots.
            if (lastSequenceNumber > _endSequence && _endSequence <= 1)
            {
                _endSequence = lastSequenceNumber;
                int packetCount = (int)(_endSequence - _startSequence + 1);
                while (_packetPayloads.Count < packetCount)
                {
                    _packetPayloads.Add(null!);
                    _packetCommands.Add(null);
                }
            }

            if (sequenceNumber < _startSequence || sequenceNumber > _endSequence)
                return;

            int arrayIndex = (int)(sequenceNumber - _startSequence);
            if (arrayIndex < 0 || arrayIndex >= _packetPayloads.Count || _packetPayloads[arrayIndex] != null)
                return;

            _packetPayloads[arrayIndex] = payload;
            _packetCommands[arrayIndex] = command;

            // Geometry and aux payloads update metadata as soon as they are filed, in file order,
            // so whichever is processed last sets LineNumber.
            if (command == DataGeometryCommand)
            {
                ProcessGeometry(payload);
            }
            else if (command == AuxDataCommand)
            {
                ProcessAuxData(payload);
            }
        }

        /// <summary>
        /// Metadata is always filled in; traces are built only when both the channel count and the
        /// sample count are positive.
        /// </summary>
        public ShotRecord ToShotRecord()
        {
            // Clamps the record number into 1..int.MaxValue for the Ffid.
            int recordNumber = (RecordNumber > int.MaxValue) ? int.MaxValue : (int)RecordNumber;
            if (recordNumber <= 0) recordNumber = 1;

            // Trigger time comes from the precise timestamp, else from ShotDate and ShotTime, else
            // the current UTC time.
            DateTime triggerTime = DateTime.UtcNow;
            if (PreciseTriggerTime is DateTime preciseDt)
            {
                triggerTime = preciseDt;
            }
            else if (ShotDate > 0)
            {
                // Both values pack two-digit fields as decimal digits; ShotTime 134502 gives
                // 13:45:02, and the year is 2000 plus the leading pair of ShotDate.
                int year = ShotDate / 10000;
                int month = (ShotDate / 100) % 100;
                int day = ShotDate % 100;

                int hour = ShotTime / 10000;
                int minute = (ShotTime / 100) % 100;
                int second = ShotTime % 100;

                try
                {
                    triggerTime = new DateTime(2000 + year, month, day, hour, minute, second, DateTimeKind.Utc);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Fallback to UTC now if parsing fails
                }
            }

            // Record length is samples × 1000 / rate, so 1000 samples at 500 Hz give 2000 ms.
            var shotRecord = new ShotRecord
            {
                Ffid = recordNumber,
                SampleRate = SampleRate,
                Samples = Math.Max(0, Samples),
                RecordLengthMs = SampleRate > 0 ? (int)Math.Round(Math.Max(0, Samples) * 1000.0 / SampleRate) : 0,
                TriggerTime = new HighPrecisionDateTime(triggerTime, 0),
                IsComplete = IsComplete(),
                ExpectedChannels = Math.Max(0, ChannelCount),
                ShotId = ShotId,
                ShotDate = ShotDate,
                ShotTime = ShotTime,
                Traces = new List<Trace>(Math.Max(0, ChannelCount))
            };

            if (ChannelCount <= 0 || Samples <= 0)
                return shotRecord;

            // Pads gains to 1 and calibrations to 0 for channels past the parsed arrays, and
            // replaces non-positive gains with 1 so the scaling below never divides by zero.
            var channelGains = new int[ChannelCount];
            var channelCalibrations = new double[ChannelCount];
            for (int i = 0; i < channelGains.Length; i++)
            {
                int gain = i < ChannelGains.Length ? ChannelGains[i] : 1;
                channelGains[i] = gain <= 0 ? 1 : gain;
                channelCalibrations[i] = i < ChannelCalibrations.Length ? ChannelCalibrations[i] : 0.0;
            }

            var sampleBuffers = new double[ChannelCount][];
            var rawAmplitudes = new uint[ChannelCount];
            for (int i = 0; i < ChannelCount; i++)
            {
                sampleBuffers[i] = new double[Samples];
            }

            // Nonzero versions whose low byte is 4 or less use the DAQ2 full scale over 8388607;
            // version 0 and higher low bytes use AdcScale.
            double baseScale = DaqVersion != 0 && (DaqVersion & 0xFF) <= 4 ? (Daq2MaxAmplitude / 8388607.0) : AdcScale;

            byte[] rawData = RebuildRawData();
            // Words are interleaved by channel: word i belongs to channel i % ChannelCount at
            // sample i / ChannelCount, so with 3 channels word 7 is channel 1, sample 2. Words
            // beyond ChannelCount × Samples and a trailing partial word are ignored, and samples
            // without data stay 0.
            int totalWords = rawData.Length / 3;
            int totalAvailable = Math.Min(ChannelCount * Samples, totalWords);

            for (int i = 0; i < totalAvailable; i++)
            {
                int byteOffset = i * 3;
                int value = DecodePackedSigned24(rawData, byteOffset);
                int channel = i % ChannelCount;
                int sampleIndex = i / ChannelCount;

                // RawAmplitude tracks each channel's largest absolute count before scaling.
                uint absVal = (uint)Math.Abs(value);
                if (absVal > rawAmplitudes[channel])
                {
                    rawAmplitudes[channel] = absVal;
                }

                // Physical value = count × baseScale / gain, further divided by the calibration
                // when it is nonzero.
                double scale = baseScale / channelGains[channel];
                if (channelCalibrations[channel] != 0.0)
                {
                    scale /= channelCalibrations[channel];
                }

                sampleBuffers[channel][sampleIndex] = value * scale;
            }

            // The delay in seconds is samples / rate, so 250 samples at 500 Hz give 0.5 s.
            double triggerDelaySeconds = TriggerDelaySamples > 0 && SampleRate > 0
                ? (double)TriggerDelaySamples / SampleRate
                : 0.0;

            for (int channel = 0; channel < ChannelCount; channel++)
            {
                // With a mapping, each trace records its original DAQ channel index; otherwise the
                // trace index is used.
                int mappedChannel = channel;
                if (ChannelMapping.Length > channel)
                {
                    mappedChannel = ChannelMapping[channel];
                }

                var trace = new Trace
                {
                    ChannelNumber = channel,
                    DaqNumber = DaqNumber,
                    DaqChannelNumber = mappedChannel,
                    DaqRecordNumber = RecordNumber,
                    LineNumber = LineNumber,
                    StationNumber = channel < Stations.Length ? Stations[channel] : 0,
                    GainDb = GainToDb(channelGains[channel]),
                    RawAmplitude = rawAmplitudes[channel],
                    PretriggerSeconds = triggerDelaySeconds,
                    GpsString = GpsString,
                    TriggerTime = triggerTime,
                    Samples = sampleBuffers[channel]
                };

                // Statistics are computed only after Samples is assigned; HasData is set on every
                // trace built here.
                trace.CalculateRms();
                trace.FindMaxAbsolute();
                trace.HasData = true;
                shotRecord.Traces.Add(trace);
            }

            return shotRecord;
        }

        /// <summary>
        /// True only when every slot has a payload.
        /// </summary>
        private bool IsComplete()
        {
            if (_packetPayloads.Count == 0) return false;
            for (int i = 0; i < _packetPayloads.Count; i++)
            {
                if (_packetPayloads[i] == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Joins DATA, DATA_END and pretrigger payloads in sequence order, skipping missing slots
        /// and start, aux and geometry packets. The first pass sizes the buffer so that the second
        /// can copy without resizing.
        /// </summary>
        private byte[] RebuildRawData()
        {
            if (_packetPayloads.Count == 0)
                return Array.Empty<byte>();

            int totalLength = 0;
            for (int i = 0; i < _packetPayloads.Count; i++)
            {
                byte[] payload = _packetPayloads[i];
                if (payload != null && IsRawDataPacket(_packetCommands[i]))
                {
                    totalLength += payload.Length;
                }
            }

            if (totalLength == 0)
                return Array.Empty<byte>();

            byte[] merged = new byte[totalLength];
            int offset = 0;
            for (int i = 0; i < _packetPayloads.Count; i++)
            {
                byte[] payload = _packetPayloads[i];
                if (payload != null && IsRawDataPacket(_packetCommands[i]))
                {
                    Buffer.BlockCopy(payload, 0, merged, offset, payload.Length);
                    offset += payload.Length;
                }
            }

            return merged;
        }

        private static bool IsRawDataPacket(byte? command)
        {
            return command == DataCommand || command == DataEndCommand || command == DataPretrigCommand;
        }

        /// <summary>
        /// Layout is a channel-count byte, a little-endian line number, then one little-endian
        /// 32-bit station per channel. Payloads of 5 bytes or fewer are ignored, and a truncated
        /// station list stops early and keeps the existing values. Stations grows when the payload
        /// lists more channels than the record holds.
        /// </summary>
        private void ProcessGeometry(byte[] payload)
        {
            int offset = 0;
            if (payload.Length <= offset + 5) return;

            int channelCount = payload[offset++];
            LineNumber = (int)ReadUInt32LittleEndian(payload, offset);
            offset += 4;

            var stations = Stations;
            if (stations.Length < channelCount)
            {
                Array.Resize(ref stations, channelCount);
            }

            for (int i = 0; i < channelCount; i++)
            {
                if (payload.Length < offset + 4) break;
                stations[i] = (int)ReadUInt32LittleEndian(payload, offset);
                offset += 4;
            }

            Stations = stations;
        }

        /// <summary>
        /// Searches for the first position that matches fixed bytes at relative offsets 0, 1, 4 and
        /// 5. When a match has enough bytes after it, the big-endian 32-bit value 10 bytes past it
        /// becomes LineNumber; when nothing matches, LineNumber is left unchanged.
        /// </summary>
        private void ProcessAuxData(byte[] auxData)
        {
            int markerIndex = -1;
            for (int i = 0; i < auxData.Length - 6; i++)
            {
                if (auxData[i] == 0x52 && auxData[i + 1] == 0x53 && auxData[i + 4] == 0x00 && auxData[i + 5] == 0x01)
                {
                    markerIndex = i;
                    break;
                }
            }

            if (markerIndex >= 0 && markerIndex < auxData.Length - 34)
            {
                int timeIdx = markerIndex + 10;
                if (auxData.Length >= timeIdx + 12)
                {
                    LineNumber = (int)ReadUInt32BigEndian(auxData, timeIdx);
                }
            }
        }

        /// <summary>
        /// Bytes 01 00 00 00 read as 1 here, and as 16777216 with the big-endian variant below.
        /// </summary>
        private static uint ReadUInt32LittleEndian(byte[] data, int offset)
            => data[offset] | ((uint)data[offset + 1] << 8) | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 3] << 24);

        private static uint ReadUInt32BigEndian(byte[] data, int offset)
            => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
    }
}
