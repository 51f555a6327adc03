using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Helpers shared by the record readers.
/// </summary>
internal static class SeismicFileHelpers
{
    /// <summary>
    /// Populates the trace metrics.
    /// </summary>
    /// <param name="trace">The trace.</param>
    public static void PopulateTraceMetrics(Trace trace)
    {
        trace.CalculateRms();
        // HasData is set to true for every trace that passes through here, even when all of its
        // samples are zero.
        var peakAmplitude = trace.FindMaxAbsolute();
        trace.HasData = true;

        // An existing RawAmplitude is kept, and a trace with zero peak leaves RawAmplitude
        // unchanged.
        if (trace.RawAmplitude > 0 || peakAmplitude <= 0)
        {
            return;
        }

        // Gain is undone as 2 raised to the power GainDb/6, so 12 dB gives a factor of 4; a GainDb
        // of 0 or below counts as a factor of 1.
        var gainFactor = trace.GainDb <= 0 ? 1.0 : Math.Pow(2.0, trace.GainDb / 6.0);
        // The scaled amplitude is clamped to the range of uint before it is cast, so a very large
        // value cannot overflow.
        var restoredScale = (peakAmplitude * gainFactor * 8_388_607.0) / DaqRecordReader.Daq3MaxAmplitude;
        trace.RawAmplitude = restoredScale <= 0
            ? 0u
            : (uint)Math.Min(uint.MaxValue, Math.Round(restoredScale));
    }

    /// <summary>
    /// Finishes a record read from a file: every trace is padded with zeros, or truncated, to the
    /// record's sample count, and the channel count, completeness and record length follow from
    /// the traces.
    /// </summary>
    /// <param name="record">The record.</param>
    public static void CompleteRecord(ShotRecord record)
    {
        for (int index = 0; index < record.Traces.Count; index++)
        {
            if (record.Traces[index].Samples.Length != record.Samples)
            {
                double[] resized = record.Traces[index].Samples;
                Array.Resize(ref resized, record.Samples);
                record.Traces[index].Samples = resized;
            }
        }

        record.ExpectedChannels = record.Traces.Count;
        record.IsComplete = record.Traces.Count > 0;
        // Record length follows samples and rate, e.g. 1000 samples at 500 Hz give 2000 ms.
        record.RecordLengthMs = record.SampleRate > 0 ? (int)Math.Round(record.Samples * 1000d / record.SampleRate) : 0;
    }
}
