/*
 * One channel's samples and header values. CalculateRms and FindMaxAbsolute each scan Samples once
 * and store their results in Rms and MaxAbsolute, which read 0 until those methods run.
 */
namespace Seismic.Core;

public sealed class Trace
{
	public int ChannelNumber { get; set; }
	public int DaqNumber { get; set; }
	public int DaqChannelNumber { get; set; }
	public int LineNumber { get; set; }
	public int StationNumber { get; set; }
	public int GainDb { get; set; }
	public int SourceId { get; set; }
	public uint DaqRecordNumber { get; set; }
	public uint RawAmplitude { get; set; }
	public double PretriggerSeconds { get; set; }
	public string GpsString { get; set; } = string.Empty;
	public DateTime TriggerTime { get; set; }
	public double[] Samples { get; set; } = [];
	public bool HasData { get; set; }
	public double? Latitude { get; set; }
	public double? Longitude { get; set; }
	public double? Elevation { get; set; }
	public double Rms { get; private set; }
	public double MaxAbsolute { get; private set; }

	/// <summary>
	/// An empty trace has an RMS of 0.
	/// </summary>
	public double CalculateRms()
	{
		double sumOfSquares = 0;
		foreach (double sample in Samples)
		{
			sumOfSquares += sample * sample;
		}

		// An empty array would make this 0 divided by 0, which is NaN in floating point, so 0 is
		// stored instead; e.g. samples 3 and -4 give sqrt(25 / 2), about 3.54.
		Rms = Samples.Length == 0 ? 0 : Math.Sqrt(sumOfSquares / Samples.Length);
		return Rms;
	}

	public double FindMaxAbsolute()
	{
		// Starting at 0 gives 0 for an empty trace; samples -3 and 2 give 3.
		double peak = 0;
		foreach (double sample in Samples)
		{
			peak = Math.Max(peak, Math.Abs(sample));
		}

		MaxAbsolute = peak;
		return MaxAbsolute;
	}
}
