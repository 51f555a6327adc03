/*
 * Writes shots in the layout AsiReader parses, ending with a comment block that has one entry per
 * shot. The path overload creates missing directories and replaces any existing file. The stream
 * overload leaves the stream open.
 */
using System.Text;

namespace Seismic.Files;

public sealed class AsiWriter
{
	public void SaveShots(string filePath, IReadOnlyList<AsiShot> shots)
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			throw new ArgumentException("File path is required.", nameof(filePath));
		}

		if (shots == null) throw new ArgumentNullException(nameof(shots));

		string? directory = Path.GetDirectoryName(filePath);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}

		using FileStream stream = new(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
		SaveShots(stream, shots);
	}

	public void SaveShots(Stream stream, IReadOnlyList<AsiShot> shots)
	{
		if (stream == null) throw new ArgumentNullException(nameof(stream));
		if (shots == null) throw new ArgumentNullException(nameof(shots));

		using BinaryWriter writer = new(stream, Encoding.ASCII, leaveOpen: true);
		for (int i = 0; i < 4; i++)
		{
			writer.Write(0U);
		}

		writer.Write(3U);
		// The count is written as an int, the same four bytes AsiReader reads back as an unsigned
		// count.
		writer.Write(shots.Count);
		foreach (AsiShot shot in shots)
		{
			writer.Write(shot.FileNumber);
			writer.Write(shot.Line);
			writer.Write(shot.Station);
			writer.Write(AsiReader.EncodeShotStatus(shot.EventType, shot.Ignored));
			writer.Write(shot.Year);
			writer.Write(shot.Month);
			writer.Write(shot.Day);
			writer.Write(shot.Hour);
			writer.Write(shot.Minute);
			writer.Write(shot.Second);
			writer.Write(shot.Microsecond);
			writer.Write(shot.ShotId);
			writer.Write(shot.EpId);
			writer.Write(shot.SourceType);
			writer.Write(shot.RecordLength);
			writer.Write(shot.SampleRate);
			writer.Write(shot.Lat);
			writer.Write(shot.Lon);
			// End shots are stored with zero receivers, whatever their Receivers list holds.
			IReadOnlyList<AsiShotReceiver> receivers = shot.EventType == AsiEventType.End
				? Array.Empty<AsiShotReceiver>()
				: shot.Receivers;
			writer.Write(receivers.Count);
			foreach (AsiShotReceiver receiver in receivers)
			{
				writer.Write(receiver.Line);
				writer.Write(receiver.Station);
				writer.Write(receiver.Active);
				writer.Write(receiver.UnitId);
				writer.Write(receiver.DacStation);
				writer.Write(receiver.ReceiverType);
				writer.Write(receiver.Lat);
				writer.Write(receiver.Lon);
				// Four zero words pad each receiver record to the size AsiReader skips over.
				writer.Write(0U);
				writer.Write(0U);
				writer.Write(0U);
				writer.Write(0U);
			}
		}

		writer.Write(shots.Count);
		foreach (AsiShot shot in shots)
		{
			// A null or empty comment is written as one space so that each entry has a nonzero
			// length; AsiReader trims it back to empty.
			char[] chars = string.IsNullOrEmpty(shot.Comment) ? [' '] : shot.Comment.ToCharArray();
			writer.Write(chars.Length);
			writer.Write(chars);
		}
	}
}
