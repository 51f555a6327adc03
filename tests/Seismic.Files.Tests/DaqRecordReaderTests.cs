/*
 * Tests DefaultShotRecordReader on .dat files built from 512-byte blocks, each a little-endian
 * length prefix followed by a packet. A data-start block carries DAQ, record, channel, gain and
 * trigger fields, then a data block carries interleaved 24-bit samples. The tests check scaling,
 * gain in decibels and rejection of incomplete files; every test writes into a temporary folder
 * that Dispose deletes.
 */
using System.Buffers.Binary;
using Seismic.Core;

namespace Seismic.Files.Tests;

public sealed class DaqRecordReaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task DatRecordLoadsScaledChannels()
    {
        ShotRecord record = await LoadAsync([.. DataStartBlock(), .. DataBlock()]);

        Assert.Equal((42, 500, 2, true), (record.Ffid, record.SampleRate, record.Samples, record.IsComplete));
        Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 5, 25, DateTimeKind.Utc), record.TriggerTime.DateTime);
        // Raw counts are scaled by 3.58 V over 2^23 and divided by the channel gain (4, then 1).
        const double volt = 3.58 / 8388608.0;
        Assert.Equal([1048576 * (volt / 4), -1048576 * (volt / 4)], record.Traces[0].Samples);
        Assert.Equal([4096 * volt, -1 * volt], record.Traces[1].Samples);
        // Gain code 5 (x4) is expected as 12 dB, about 20·log10(4), and code 1 (x1) as 0 dB.
        Assert.Equal([(0, 7, 12), (1, 7, 0)], record.Traces.Select(trace => (trace.ChannelNumber, trace.DaqNumber, trace.GainDb)));

        // Gain code 2 is x10, which is 20 dB.
        ShotRecord tenfold = await LoadAsync([.. DataStartBlock(secondGainCode: 2), .. DataBlock()]);
        Assert.Equal(20, tenfold.Traces[1].GainDb);
    }

    [Fact]
    public async Task MalformedDatFilesAreRejected()
    {
        // A start block cut to 500 bytes, and a data block with no start block, must both throw.
        await Assert.ThrowsAsync<InvalidDataException>(() => LoadAsync(DataStartBlock()[..500]));
        await Assert.ThrowsAsync<InvalidDataException>(() => LoadAsync(DataBlock()));
    }

    private async Task<ShotRecord> LoadAsync(byte[] content)
    {
        string path = Path.Combine(_folder, "shot.dat");
        File.WriteAllBytes(path, content);
        return await new DefaultShotRecordReader().LoadAsync(path);
    }

    /// <summary>
    /// DAQ 7, record 42, two channels of two samples at 500 Hz, gain codes 5 (x4) and 1 unless
    /// given, trigger at 2026-03-01 12:00:05 plus 25 ms.
    /// </summary>
    private static byte[] DataStartBlock(ushort secondGainCode = 1)
    {
        byte[] block = new byte[512];
        Span<byte> packet = block.AsSpan(2);
        BinaryPrimitives.WriteUInt16LittleEndian(block, 504);
        // Type byte 128 marks this packet; DataBlock uses 129 for the sample packet.
        packet[0] = 128;
        BinaryPrimitives.WriteUInt32LittleEndian(packet[2..], 7);
        BinaryPrimitives.WriteUInt32LittleEndian(packet[6..], 42);
        BinaryPrimitives.WriteUInt32LittleEndian(packet[14..], 2);
        BinaryPrimitives.WriteUInt16BigEndian(packet[40..], 2);
        BinaryPrimitives.WriteUInt16BigEndian(packet[42..], 32);
        BinaryPrimitives.WriteUInt32BigEndian(packet[44..], 2);
        BinaryPrimitives.WriteUInt16BigEndian(packet[62..], 5);
        BinaryPrimitives.WriteUInt16BigEndian(packet[64..], secondGainCode);
        // The expected 25 ms past the second matches this value read as nanoseconds. Bytes 494 to
        // 500 then hold second, minute, hour, day, month and a little-endian year.
        BinaryPrimitives.WriteUInt32LittleEndian(packet[490..], 25_000_000);
        (packet[494], packet[495], packet[496], packet[497], packet[498]) = (5, 0, 12, 1, 3);
        BinaryPrimitives.WriteUInt16LittleEndian(packet[499..], 2026);
        return block;
    }

    /// <summary>
    /// Data packet 2 of 2: packed 24-bit samples, channels interleaved.
    /// </summary>
    private static byte[] DataBlock()
    {
        byte[] block = new byte[512];
        Span<byte> packet = block.AsSpan(2);
        BinaryPrimitives.WriteUInt16LittleEndian(block, 19 + 12);
        packet[0] = 129;
        BinaryPrimitives.WriteUInt32LittleEndian(packet[6..], 42);
        BinaryPrimitives.WriteUInt32LittleEndian(packet[10..], 2);
        BinaryPrimitives.WriteUInt32LittleEndian(packet[14..], 2);
        // Big-endian 24-bit values, channel 0 then channel 1 per scan: 0x100000 (1048576) and
        // 0x001000 (4096), then 0xF00000 (-1048576) and 0xFFFFFF (-1).
        byte[] samples = [0x10, 0, 0, 0, 0x10, 0, 0xF0, 0, 0, 0xFF, 0xFF, 0xFF];
        samples.CopyTo(packet[18..]);
        return block;
    }
}
