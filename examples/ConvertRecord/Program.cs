using Seismic.Core;
using Seismic.Files;

// Loads a shot record in any format DefaultShotRecordReader knows and saves it as SEG-Y
// (OUTPUT ending in .sgy or .segy) or else as SEG-2.
if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: ConvertRecord INPUT OUTPUT");
    return 2;
}

ShotRecord record;
try
{
    record = await new DefaultShotRecordReader().LoadAsync(args[0]);
}
catch (Exception exception)
{
    Console.Error.WriteLine($"Cannot read {args[0]}: {exception.Message}");
    return 1;
}

Console.WriteLine($"FFID {record.Ffid}, {record.SampleRate} Hz, {record.Samples} samples per trace, {record.Traces.Count} traces");

string extension = Path.GetExtension(args[1]);
SeismicFileFormat format = extension.Equals(".sgy", StringComparison.OrdinalIgnoreCase) ||
    extension.Equals(".segy", StringComparison.OrdinalIgnoreCase)
    ? SeismicFileFormat.Segy
    : SeismicFileFormat.Seg2;
await new DefaultShotRecordWriter().SaveAsync(record, args[1], format);
Console.WriteLine($"Saved {args[1]} as {format}");
return 0;
