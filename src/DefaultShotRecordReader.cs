/*
 * Picks a concrete reader by file extension, compared case-insensitively, and runs its synchronous
 * load on the thread pool. SEG-2, SEG-Y, DAT and SEG-D extensions are recognised; any other
 * extension faults the returned task with InvalidDataException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Concrete shot-record reader for currently supported seismic file formats.
/// </summary>
public sealed class DefaultShotRecordReader : IShotRecordReader
{
    public Task<ShotRecord> LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A blank path throws directly from this call rather than through the returned task.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path is required.", nameof(filePath));

        // The token stops the work only if it is cancelled before the work starts; a load that is
        // already running is not interrupted.
        return Task.Run(() =>
        {
            var extension = Path.GetExtension(filePath);
            if (string.Equals(extension, ".sg2", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".seg2", StringComparison.OrdinalIgnoreCase))
                return new Seg2Reader().LoadRecord(filePath);

            if (string.Equals(extension, ".sgy", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".segy", StringComparison.OrdinalIgnoreCase))
                return new SegyReader().LoadRecord(filePath);

            if (string.Equals(extension, ".dat", StringComparison.OrdinalIgnoreCase))
                return new DaqRecordReader().LoadRecord(filePath);

            if (string.Equals(extension, ".segd", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".sgd", StringComparison.OrdinalIgnoreCase))
                return new SegdRecordReader().LoadRecord(filePath);

            throw new InvalidDataException($"Unsupported seismic file extension: '{extension}'");
        }, cancellationToken);
    }
}
