using System.Buffers.Binary;

namespace CALTADEX.ImageKit.Internal.Tiff;

/// <summary>
/// TIFF tag numbers. The standard ones are TIFF 6; 33445..33452 are the Molecular Dynamics GEL tags;
/// ExtendedBlob is the XMP tag (700). The custom ones (65101..) are this suite's own, clear of the
/// image server's private tags (65000, 65280): ImageIO.write stores the JSON calibration and the 2019
/// CAL XML there.
/// </summary>
public enum TagId : ushort
{
    NewSubFileType = 254,
    ImageWidth = 256,
    ImageLength = 257,
    BitsPerSample = 258,
    Compression = 259,
    PhotometricInterpretation = 262,
    StripOffsets = 273,
    SamplesPerPixel = 277,
    RowsPerStrip = 278,
    StripByteCounts = 279,
    MinSampleValue = 280,
    MaxSampleValue = 281,
    XResolution = 282,
    YResolution = 283,
    PlanarConfiguration = 284,
    XPosition = 286,
    YPosition = 287,
    GrayResponseUnit = 290,
    GrayResponseCurve = 291,
    ResolutionUnit = 296,
    DateTime = 306,
    Artist = 315,
    Predictor = 317,
    ColorMap = 320,
    TileWidth = 322,
    TileLength = 323,
    TileOffsets = 324,
    ExtraSamples = 338,
    ExtendedBlob = 700,
    MolecularDynamicsTiffCalibrationFileTag = 33445,
    MolecularDynamicsTiffCalibration = 33446,
    MolecularDynamicsColorTable = 33447,
    MolecularDynamicsLabName = 33448,
    MolecularDynamicsSampleInformation = 33449,
    MolecularDynamicsPreparationDate = 33450,
    MolecularDynamicsPreparationTime = 33451,
    MolecularDynamicsFileUnits = 33452,
    JSONBlob = 65101,
    MolecularDynamicsCalibration = 65102,
    NLDCalibrationTable = 65103,
    NLDCalibrationTableInverse = 65104,
    NldSourceImage = 65105,
}

public enum TiffType : ushort
{
    Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5, Sbyte = 6,
    Undefined = 7, Sshort = 8, Slong = 9, Srational = 10, Float = 11, Double = 12,
}

/// <summary>One directory entry as stored: the value itself when it fits in 4 bytes, else its file offset.</summary>
public class Tag
{
    public Tag(TiffType tiffType, uint count, uint offset)
    {
        TiffType = tiffType;
        Count = count;
        Offset = offset;
    }

    public TiffType TiffType { get; }
    public uint Count { get; }
    public uint Offset { get; }

    public int SizeOfType => TiffType switch
    {
        TiffType.Short or TiffType.Sshort => 2,
        TiffType.Long or TiffType.Slong or TiffType.Float => 4,
        TiffType.Rational or TiffType.Srational or TiffType.Double => 8,
        _ => 1,
    };
}

public class TagDirectory : Dictionary<TagId, Tag>
{
}

/// <summary>
/// Reads values in a file's byte order. The LeadingBytesTo* methods take the 4-byte value field of a
/// directory entry (read as one UInt32 in that order) and give the value stored in its first bytes.
/// </summary>
public interface IByteConversion
{
    void ToBytes(uint value, byte[] bytes);
    char ToChar(byte[] buffer, int offset);
    byte ToByte(byte[] buffer, int offset);
    sbyte ToSByte(byte[] buffer, int offset);
    ushort ToUInt16(byte[] buffer, int offset);
    short ToInt16(byte[] buffer, int offset);
    uint ToUInt32(byte[] buffer, int offset);
    int ToInt32(byte[] buffer, int offset);
    byte LeadingBytesToByte(uint value);
    sbyte LeadingBytesToSByte(uint value);
    ushort LeadingBytesToUInt16(uint value);
    short LeadingBytesToInt16(uint value);
    uint LeadingBytesToUInt32(uint value);
    int LeadingBytesToInt32(uint value);
}

public static class ByteOrdering
{
    /// <summary>Little-endian ("II").</summary>
    public static readonly IByteConversion Intel = new Order(false);

    /// <summary>Big-endian ("MM").</summary>
    public static readonly IByteConversion Motorola = new Order(true);

    private sealed class Order(bool big) : IByteConversion
    {
        public void ToBytes(uint value, byte[] bytes)
        {
            if (big) BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            else BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        }

        public char ToChar(byte[] buffer, int offset) => (char)buffer[offset];
        public byte ToByte(byte[] buffer, int offset) => buffer[offset];
        public sbyte ToSByte(byte[] buffer, int offset) => (sbyte)buffer[offset];

        public ushort ToUInt16(byte[] buffer, int offset) => big
            ? BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset))
            : BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset));

        public short ToInt16(byte[] buffer, int offset) => (short)ToUInt16(buffer, offset);

        public uint ToUInt32(byte[] buffer, int offset) => big
            ? BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset))
            : BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));

        public int ToInt32(byte[] buffer, int offset) => (int)ToUInt32(buffer, offset);

        public byte LeadingBytesToByte(uint value) => (byte)(big ? value >> 24 : value);
        public sbyte LeadingBytesToSByte(uint value) => (sbyte)LeadingBytesToByte(value);
        public ushort LeadingBytesToUInt16(uint value) => (ushort)(big ? value >> 16 : value);
        public short LeadingBytesToInt16(uint value) => (short)LeadingBytesToUInt16(value);
        public uint LeadingBytesToUInt32(uint value) => value;
        public int LeadingBytesToInt32(uint value) => (int)value;
    }
}
