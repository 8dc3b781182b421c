using CALTADEX.ImageKit.Internal.Tiff;

namespace CALTADEX.ImageKit.Internal;

/// <summary>The Molecular Dynamics GEL fields (tags 33445..33452 and the TIFF fields beside them).</summary>
public class MolecularDynamicsTiffCalibration
{
    public RationalNumber ScalePixel { get; set; } = new(1, 1);
    /// <summary>2: the pixels hold the square root of the count.</summary>
    public uint FileTag { get; set; }
    public uint? NewSubFileType { get; set; }
    public ushort? MinSampleValue { get; set; }
    public ushort? MaxSampleValue { get; set; }
    public RationalNumber? XResolution { get; set; }
    public RationalNumber? YResolution { get; set; }
    public ushort? ResolutionUnit { get; set; }
    public string? DateTime { get; set; }
    public string? Artist { get; set; }
    public string? LabName { get; set; }
    public string? SampleInformation { get; set; }
    public string? PreparationDate { get; set; }
    public string? PreparationTime { get; set; }
    public string? FileUnits { get; set; }
    public ushort[]? ColorTable { get; private set; }

    public void SetColorTable(long[]? table) => ColorTable = table?.Select(v => (ushort)v).ToArray();
}

/// <summary>
/// The NLD calibration tags: each blob is a table of little-endian IEEE doubles sampled evenly over
/// the raw range 0..2^bits-1. The inverse table maps back; a forward table needs only the first.
/// The blob is decoded by CreateCalibrationTable, inside the reader's fallback to the identity.
/// </summary>
public class LabScanCalibration
{
    private readonly byte[] cal;
    private readonly int bits;

    public LabScanCalibration(byte[] cal, byte[] inv, int bits)
    {
        this.cal = cal;
        this.bits = bits;
    }

    private static double[] Decode(byte[] blob)
    {
        if (blob.Length < 16 || blob.Length % 8 != 0) throw new ImageLoadException("CorruptData");
        return Enumerable.Range(0, blob.Length / 8)
            .Select(i => BitConverter.Int64BitsToDouble(System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(i * 8))))
            .ToArray();
    }

    /// <summary>Interpolates the table linearly at each raw value 0..size-1.</summary>
    public CalibrationTable CreateCalibrationTable(int size)
    {
        var table = Decode(cal);
        double step = ((1L << bits) - 1) / (double)(table.Length - 1);
        return new CalibrationTable(size, raw =>
        {
            double pos = Math.Min(raw / step, table.Length - 1);
            int i = Math.Min((int)pos, table.Length - 2);
            return table[i] + (table[i + 1] - table[i]) * (pos - i);
        });
    }
}
