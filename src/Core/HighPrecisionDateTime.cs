using System.Globalization;

namespace Seismic.Core;

/// <summary>
/// A trigger instant kept to the tick, with its microsecond within the second at hand for the
/// file formats that store it in a field of its own.
/// </summary>
public readonly struct HighPrecisionDateTime
{
	public HighPrecisionDateTime(DateTime dateTime, int microseconds)
	{
		DateTime = dateTime.AddTicks(microseconds * TimeSpan.TicksPerMicrosecond);
	}

	public DateTime DateTime { get; }

	public int Microseconds => (int)(DateTime.Ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond);

	public static HighPrecisionDateTime UtcNow => new(DateTime.UtcNow, 0);

	public static HighPrecisionDateTime FromComponents(int year, int month, int day, int hour, int minute, int second, int microseconds)
		=> new(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc), microseconds);

	public string GetDateString() => DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

	public string GetTimeStringUsec() => DateTime.ToString("HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
}
