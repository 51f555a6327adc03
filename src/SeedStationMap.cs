using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Seismic.Files;

/// <summary>
/// Maps seismic acquisition channel coordinates (DAQ ID and Channel Number) to SEED station IDs.
/// </summary>
public sealed class SeedStationMap
{
    /// <summary>
    /// Entries are keyed by device and channel together. Adding the same pair again replaces the
    /// earlier station ID.
    /// </summary>
    private readonly Dictionary<(uint DeviceNumber, int ChannelNumber), string> _entries = new();

    public int Count => _entries.Count;

    public void Add(uint deviceNumber, int channelNumber, string seedStationId)
    {
        _entries[(deviceNumber, channelNumber)] = seedStationId;
    }

    public bool TryGet(uint deviceNumber, int channelNumber, out string seedStationId)
    {
        if (_entries.TryGetValue((deviceNumber, channelNumber), out var id))
        {
            seedStationId = id;
            return true;
        }
        // On a miss the out value is an empty string, never null.
        seedStationId = string.Empty;
        return false;
    }

    /// <summary>
    /// Loads a station mapping from a CSV-style file.
    /// Format: DAQ ID, Channel Number, SEED Station ID
    /// Lines starting with '#' and empty lines are ignored.
    /// </summary>
    public static SeedStationMap Load(string mapFilePath)
    {
        var map = new SeedStationMap();
        // A missing file gives an empty map rather than an error.
        if (!File.Exists(mapFilePath))
            return map;

        var lines = File.ReadAllLines(mapFilePath);
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                continue;

            var parts = trimmed.Split(',');
            // Lines with fewer than three fields or non-integer IDs are skipped silently, and
            // fields after the third are ignored. Numbers are parsed with the invariant culture.
            if (parts.Length >= 3 &&
                uint.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint deviceId) &&
                int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int chanNum))
            {
                // Surrounding double quotes are stripped from the station ID.
                string seedId = parts[2].Trim().Trim('"');
                map.Add(deviceId, chanNum, seedId);
            }
        }
        return map;
    }
}
