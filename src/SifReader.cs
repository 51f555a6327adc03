/*
 * Reads comma-separated SIF lines and turns each usable line into one AsiShot per listed source
 * value, all marked as source events. A line whose field 25 is 1 is skipped. Any line that throws
 * while parsing is dropped by the catch-all and reading continues. The path overload checks the
 * file and hands a StreamReader to the TextReader overload.
 */
using System.Globalization;
using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Reads Acquire-style SIF sidecar files and returns the shot metadata they contain.
/// </summary>
public sealed class SifReader
{
    /// <summary>
    /// Six fractional digits are required, so a timestamp with fewer digits fails ParseExact and
    /// its line is skipped.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.ffffff";

    /// <summary>
    /// Loads shots.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>The result produced by the operation.</returns>
    public List<AsiShot> LoadShots(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("SIF file not found.", filePath);
        }

        using var reader = new StreamReader(filePath);
        return LoadShots(reader);
    }

    /// <summary>
    /// Loads shots.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <returns>The result produced by the operation.</returns>
    public List<AsiShot> LoadShots(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var shots = new List<AsiShot>();
        while (reader.ReadLine() is { } line)
        {
            // This is a plain split with no quote handling. A line with fewer than 26 fields
            // throws on fields[25] and is dropped by the catch.
            var fields = line.Split(',');
            try
            {
                if (int.Parse(fields[25], CultureInfo.InvariantCulture) == 1)
                {
                    continue;
                }

                // Field 11 says how many of the semicolon-separated values in field 12 to use. If
                // it exceeds the number present, the line is skipped, and values beyond the count
                // are ignored.
                var count = int.Parse(fields[11], CultureInfo.InvariantCulture);
                var valueArray = fields[12].Split(';');
                if (count > valueArray.Length)
                {
                    continue;
                }

                for (var index = 0; index < count; index++)
                {
                    // If a later value in field 12 fails to parse, the shots already built from
                    // earlier values on the same line stay in the list.
                    var rawSource = uint.Parse(valueArray[index].Trim(), CultureInfo.InvariantCulture);
                    // Line and station use integer division by 100, so 12345 becomes 123.
                    var shot = new AsiShot
                    {
                        EventType = AsiEventType.SourceEvent,
                        ShotId = uint.Parse(fields[0], CultureInfo.InvariantCulture),
                        FileNumber = uint.Parse(fields[1], CultureInfo.InvariantCulture),
                        EpCount = int.Parse(fields[3], CultureInfo.InvariantCulture),
                        Line = uint.Parse(fields[5], CultureInfo.InvariantCulture) / 100,
                        Station = uint.Parse(fields[6], CultureInfo.InvariantCulture) / 100,
                        Lat = int.Parse(fields[7], CultureInfo.InvariantCulture),
                        Lon = int.Parse(fields[8], CultureInfo.InvariantCulture),
                        ProfileId = int.Parse(fields[10], CultureInfo.InvariantCulture),
                        ActiveReceiverCount = uint.Parse(fields[20], CultureInfo.InvariantCulture),
                        MissingReceiverCount = uint.Parse(fields[21], CultureInfo.InvariantCulture),
                        UniqueId = long.Parse(fields[22], CultureInfo.InvariantCulture),
                        RecordLength = uint.Parse(fields[24], CultureInfo.InvariantCulture),
                        SourceType = rawSource
                    };

                    var timestamp = DateTime.ParseExact(fields[4], TimeFormat, CultureInfo.InvariantCulture);
                    shot.SetShotDateTime(timestamp);
                    shots.Add(shot);
                }
            }
            catch
            {
                // Skip malformed lines and keep reading the rest of the sidecar file.
            }
        }

        return shots;
    }
}
