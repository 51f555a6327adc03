/*
 * Parses the binary ASI layout of little-endian 32-bit words. The layout is four zero words, a
 * version, a shot count, each shot's fixed fields and receiver records, and then an optional
 * comment block. The path overload opens the file and calls the stream overload, which leaves the
 * caller's stream open. Status words become an event type and an ignored flag through
 * DecodeShotStatus, the inverse of EncodeShotStatus used by AsiWriter.
 */
using System.Text;

namespace Seismic.Files;

public sealed class AsiReader
{
	public List<AsiShot> LoadShots(string filePath)
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			throw new ArgumentException("File path is required.", nameof(filePath));
		}

		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException("ASI file not found.", filePath);
		}

		using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		return LoadShots(stream);
	}

	public List<AsiShot> LoadShots(Stream stream)
	{
		if (stream == null) throw new ArgumentNullException(nameof(stream));

		using BinaryReader reader = new(stream, Encoding.ASCII, leaveOpen: true);
		const int leadLength = 4;
		for (int i = 0; i < leadLength; i++)
		{
			if (reader.ReadUInt32() != 0)
			{
				throw new InvalidDataException("Invalid ASI file: missing zero lead pattern.");
			}
		}

		uint version = reader.ReadUInt32();
		uint count = reader.ReadUInt32();
		// The count caps only the initial capacity at one million; the loop still reads as many
		// shots as the header says, and a short stream throws EndOfStreamException.
		List<AsiShot> shots = new((int)Math.Min(count, 1000000));
		for (int i = 0; i < count; i++)
		{
			AsiShot shot = new()
			{
				FileNumber = reader.ReadUInt32(),
				Line = reader.ReadUInt32(),
				Station = reader.ReadUInt32()
			};

			uint status = reader.ReadUInt32();
			(shot.EventType, shot.Ignored) = DecodeShotStatus(status);
			shot.Year = reader.ReadUInt32();
			shot.Month = reader.ReadUInt32();
			shot.Day = reader.ReadUInt32();
			shot.Hour = reader.ReadUInt32();
			shot.Minute = reader.ReadUInt32();
			shot.Second = reader.ReadUInt32();
			shot.Microsecond = reader.ReadUInt32();
			shot.ShotId = reader.ReadUInt32();
			shot.EpId = reader.ReadUInt32();
			shot.SourceType = reader.ReadUInt32();
			shot.RecordLength = reader.ReadUInt32();
			shot.SampleRate = reader.ReadUInt32();
			shot.Lat = reader.ReadInt32();
			shot.Lon = reader.ReadInt32();

			uint receiverCount = reader.ReadUInt32();
			for (int j = 0; j < receiverCount; j++)
			{
				AsiShotReceiver receiver = new()
				{
					Line = reader.ReadUInt32(),
					Station = reader.ReadUInt32(),
					Active = reader.ReadUInt32(),
					UnitId = reader.ReadUInt32(),
					DacStation = reader.ReadUInt32(),
					ReceiverType = reader.ReadUInt32(),
					Lat = reader.ReadInt32(),
					Lon = reader.ReadInt32()
				};
				// Each receiver record ends in four more words, which are read only to keep the
				// position aligned; AsiWriter writes them as zeros.
				_ = reader.ReadUInt32();
				_ = reader.ReadUInt32();
				_ = reader.ReadUInt32();
				_ = reader.ReadUInt32();
				shot.Receivers.Add(receiver);
			}

			shots.Add(shot);
		}

		TryReadCommentBlock(reader, shots);
		return shots;
	}

	private static void TryReadCommentBlock(BinaryReader reader, List<AsiShot> shots)
	{
		try
		{
			// The block is optional: a stream that ends after the shots, a negative or oversized
			// length, or a truncated block stops reading and keeps any comments already assigned.
			if (reader.BaseStream.Position >= reader.BaseStream.Length)
			{
				return;
			}

			int count = reader.ReadInt32();
			// Comments go to shots in order, so a shorter block leaves the later shots' Comment
			// empty, and extra entries are never read.
			for (int i = 0; i < count && i < shots.Count; i++)
			{
				int length = reader.ReadInt32();
				if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
				{
					return;
				}

				// With ASCII one character is one byte, so the remaining-bytes check also bounds
				// the read; TrimEnd turns the single-space placeholder AsiWriter writes for empty
				// comments back into an empty string.
				char[] chars = reader.ReadChars(length);
				shots[i].Comment = new string(chars).TrimEnd();
			}
		}
		catch (EndOfStreamException)
		{
		}
	}

	/// <summary>
	/// Code 1 marks an ignored regular shot, and any code above 5 is read as a regular shot that is
	/// not ignored.
	/// </summary>
	public static (AsiEventType EventType, bool Ignored) DecodeShotStatus(uint shotStatus) => shotStatus switch
	{
		0 => (AsiEventType.Regular, false),
		1 => (AsiEventType.Regular, true),
		2 => (AsiEventType.Start, false),
		3 => (AsiEventType.End, false),
		4 => (AsiEventType.NonRegularAcquisition, false),
		5 => (AsiEventType.SourceEvent, false),
		_ => (AsiEventType.Regular, false)
	};

	/// <summary>
	/// The ignored flag survives only in the default branch, which covers Regular: a Start with
	/// Ignored true encodes to 2 and decodes with Ignored false.
	/// </summary>
	public static uint EncodeShotStatus(AsiEventType eventType, bool ignored) => eventType switch
	{
		AsiEventType.Start => 2,
		AsiEventType.End => 3,
		AsiEventType.NonRegularAcquisition => 4,
		AsiEventType.SourceEvent => 5,
		_ => ignored ? 1U : 0U
	};
}
