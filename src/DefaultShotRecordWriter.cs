/*
 * Makes sure the target folder exists, then writes SEG-2 when Seg2 is requested and SEG-Y for
 * every other format value, each on a thread-pool task.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Concrete shot-record writer for currently supported seismic file formats.
/// </summary>
public sealed class DefaultShotRecordWriter : IShotRecordWriter
{
    public async Task SaveAsync(ShotRecord shotRecord, string saveFileName, SeismicFileFormat format, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(saveFileName);
        // A bare file name gives an empty directory, so no folder is created.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        if (format == SeismicFileFormat.Seg2)
        {
            var writer = new Seg2Writer();
            await Task.Run(() => writer.SaveRecord(shotRecord, saveFileName), cancellationToken);
        }
        else
        {
            var writer = new SegyWriter();
            await Task.Run(() => writer.SaveRecord(shotRecord, saveFileName), cancellationToken);
        }
    }
}
