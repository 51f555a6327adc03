/*
 * Holds one shot as stored in an ASI file, with its time split into calendar fields and its
 * coordinates as raw integers that AsiEventProcessor converts.
 */
namespace Seismic.Files;

public sealed class AsiShot
{
	public uint FileNumber { get; set; }
	public uint Line { get; set; }
	public uint Station { get; set; }
	public AsiEventType EventType { get; set; }
	public bool Ignored { get; set; }
	public uint Year { get; set; }
	public uint Month { get; set; }
	public uint Day { get; set; }
	public uint Hour { get; set; }
	public uint Minute { get; set; }
	public uint Second { get; set; }
	public uint Microsecond { get; set; }
	public uint ShotId { get; set; }
	public uint EpId { get; set; }
	public uint SourceType { get; set; }
	public uint RecordLength { get; set; }
	public uint SampleRate { get; set; }
	public int Lat { get; set; }
	public int Lon { get; set; }
	public List<AsiShotReceiver> Receivers { get; } = [];
	public string Comment { get; set; } = string.Empty;

	/// <summary>
	/// AsiReader and AsiWriter neither read nor write these; AsiEventProcessor copies ProfileId
	/// into SifShotWindow.
	/// </summary>
	public int ProfileId { get; set; }
	public long UniqueId { get; set; }
	public int EpCount { get; set; }
	public uint ActiveReceiverCount { get; set; }
	public uint MissingReceiverCount { get; set; }

	public DateTime GetShotDateTime()
	{
		// The DateTime constructor throws ArgumentOutOfRangeException for fields out of range,
		// such as Month 0.
		DateTime dt = new((int)Year, (int)Month, (int)Day, (int)Hour, (int)Minute, (int)Second);
		return dt.AddTicks(Microsecond * TimeSpan.TicksPerMicrosecond);
	}

	public void SetShotDateTime(DateTime value)
	{
		Year = (uint)value.Year;
		Month = (uint)value.Month;
		Day = (uint)value.Day;
		Hour = (uint)value.Hour;
		Minute = (uint)value.Minute;
		Second = (uint)value.Second;
		// Sub-second ticks are cut to whole microseconds, so 0.7502505 s stores 750250 and the
		// last tick is lost on a round trip.
		Microsecond = (uint)((value.Ticks % TimeSpan.TicksPerSecond) / TimeSpan.TicksPerMicrosecond);
	}
}
