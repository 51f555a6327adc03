/*
 * Exports a shot record to CSV. A header names each trace by DAQ and channel, and then one row per
 * sample holds a timestamp and each trace's value at that index. MakeFileName builds a name from a
 * device number and the trigger time rounded to the nearest second.
 */
using System.Globalization;
using System.Text;

using Seismic.Core;

namespace Seismic.Files;

public sealed class CsvWriter
{
	public string SaveRecord(ShotRecord record, string saveFileName)
	{
		if (record == null)
		{
			throw new ArgumentNullException(nameof(record));
		}

		if (string.IsNullOrWhiteSpace(saveFileName))
		{
			throw new ArgumentException("File path is required.", nameof(saveFileName));
		}

		if (record.SampleRate <= 0)
		{
			throw new InvalidDataException("Record has no sample rate.");
		}

		string? directory = Path.GetDirectoryName(saveFileName);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}

		List<Trace> traces = record.Traces;
		using StreamWriter writer = new(saveFileName, append: false, encoding: Encoding.ASCII);
		StringBuilder header = new("Timestamp");
		foreach (Trace trace in traces)
		{
			header.Append(',')
				.Append(trace.DaqNumber)
				.Append('(')
				.Append(trace.ChannelNumber)
				.Append(')');
		}
		writer.WriteLine(header.ToString());

		DateTime triggerTime = record.TriggerTime.DateTime;
		StringBuilder row = new(traces.Count * 20 + 30);

		for (int sample = 0; sample < record.Samples; sample++)
		{
			// Each row's time comes from its index, so it does not drift; the first row is one
			// interval after the trigger.
			DateTime currentTime = triggerTime.AddTicks((sample + 1) * TimeSpan.TicksPerSecond / record.SampleRate);
			row.Clear();
			// The quoted separators keep the format independent of culture, and fff truncates to
			// milliseconds without rounding.
			row.Append(currentTime.ToString("yy'/'MM'/'dd HH':'mm':'ss'.'fff", CultureInfo.InvariantCulture));

			foreach (Trace trace in traces)
			{
				// Traces shorter than the record are padded with 0.0, so every row has one value
				// per header column.
				double value = sample < trace.Samples.Length ? trace.Samples[sample] : 0.0;
				row.Append(',');
				row.Append(value.ToString("F9", CultureInfo.InvariantCulture));
			}

			writer.WriteLine(row.ToString());
		}

		return saveFileName;
	}

	public static string MakeFileName(uint deviceNumber, DateTime triggerTime)
	{
		DateTime rounded = RoundToNearestSecond(triggerTime);
		return string.Format(
			CultureInfo.InvariantCulture,
			"{0}_{1:yyMMdd}_{1:HHmmss}.csv",
			deviceNumber,
			rounded);
	}

	internal static DateTime RoundToNearestSecond(DateTime time)
	{
		long remainderTicks = time.Ticks % TimeSpan.TicksPerSecond;
		DateTime truncated = new(time.Ticks - remainderTicks, time.Kind);
		// Exactly half a second rounds up, so 12:00:05.500 becomes 12:00:06, and 23:59:59.6 moves
		// the date in the file name to the next day.
		return remainderTicks < TimeSpan.TicksPerSecond / 2 ? truncated : truncated.AddSeconds(1);
	}
}
