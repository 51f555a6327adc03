/*
 * Extension methods that split a HighPrecisionDateTime into calendar date, clock time with a
 * microsecond fraction, and day of year, each read from its DateTime property.
 */
namespace Seismic.Core;

public static class FrequentFunctions
{
	public static void DecodeDate(this HighPrecisionDateTime time, out int year, out int month, out int day)
	{
		year = time.DateTime.Year;
		month = time.DateTime.Month;
		day = time.DateTime.Day;
	}

	/// <summary>
	/// The fraction is the microsecond within the second.
	/// </summary>
	public static void DecodeTime(this HighPrecisionDateTime time, out int hour, out int minute, out int second, out int fraction)
	{
		hour = time.DateTime.Hour;
		minute = time.DateTime.Minute;
		second = time.DateTime.Second;
		// The fraction comes from the Microseconds property, so 12:00:05.250123 gives 250123, not
		// a tick count.
		fraction = time.Microseconds;
	}

	public static int DayOfYear(this HighPrecisionDateTime time) => time.DateTime.DayOfYear;
}
