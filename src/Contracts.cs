using System.Runtime.InteropServices;
using Seismic.Core;

namespace Seismic.Files;

/// <summary>
/// Seismic file format for reading and writing
/// </summary>
public enum SeismicFileFormat
{
    Seg2,
    Segy
}

/// <summary>
/// Event type for Acquire ASI records (Shot Info - shotlines.txt).
/// </summary>
public enum AsiEventType
{
    Regular                = 0,
    Start                  = 1,
    End                    = 2,
    NonRegularAcquisition  = 3,
    SourceEvent            = 4
}

/// <summary>
/// Overlays a 64-bit integer and a double for bit-level conversion.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct DoubleInt64Union
{
    [FieldOffset(0)]
    public long Int64Value;

    [FieldOffset(0)]
    public double DoubleValue;
}

/// <summary>
/// Overlays a 32-bit integer and a float for bit-level conversion.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct FloatInt32Union
{
    [FieldOffset(0)]
    public int Int32Value;

    [FieldOffset(0)]
    public float SingleValue;
}

/// <summary>
/// Asynchronously reads a shot record from a supported file format.
/// </summary>
public interface IShotRecordReader
{
    Task<ShotRecord> LoadAsync(string filePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Asynchronously saves a shot record to a supported file format.
/// </summary>
public interface IShotRecordWriter
{
    Task SaveAsync(
        ShotRecord shotRecord,
        string saveFileName,
        SeismicFileFormat format,
        CancellationToken cancellationToken = default);
}
