/*
 * Mutable holder for one shot: its record-level header values, its trigger instant and its traces.
 * Readers such as SegdRecordReader fill it, and the writers take it whole.
 */
namespace Seismic.Core;

public sealed class ShotRecord
{
	public int Ffid { get; set; }
	public int SampleRate { get; set; }
	public int Samples { get; set; }
	public int RecordLengthMs { get; set; }
	public int ExpectedChannels { get; set; }
	public int ShotDate { get; set; }
	public int ShotTime { get; set; }
	public uint ShotId { get; set; }
	public bool IsComplete { get; set; }
	public HighPrecisionDateTime TriggerTime { get; set; }
	/// <summary>
	/// Starts empty, so a new record has zero traces; the SEG-D reader replaces it with its own
	/// list.
	/// </summary>
	public List<Trace> Traces { get; set; } = [];
	public double? ObjectTemperature { get; set; }
	public double? AmbientTemperature { get; set; }

	/// <summary>
	/// The traces that the writers save: those whose HasData is true.
	/// </summary>
	public int NonEmptyTraces => Traces.Count(trace => trace.HasData);
}
