/*
 * Reads 16- and 32-bit integers from a byte array at an offset, with one implementation for each
 * TIFF byte order, so code holding either instance reads a file's fields the same way. Each read
 * takes the bytes starting at offset, so offset plus the value's size must lie within the array,
 * or BinaryPrimitives throws.
 */
using System.Buffers.Binary;

namespace CALTADEX.ImageLib.TIFF.Internal
{
    /// <summary>Reads integers in the byte order of a TIFF file ("II" or "MM").</summary>
    public interface IByteConversion
    {
        ushort ToUInt16(byte[] b, int offset);
        uint ToUInt32(byte[] b, int offset);
        int ToInt32(byte[] b, int offset);
    }

    /// <summary>"II": little-endian.</summary>
    public class IntelValues : IByteConversion
    {
        public ushort ToUInt16(byte[] b, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset));
        public uint ToUInt32(byte[] b, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset));
        public int ToInt32(byte[] b, int offset) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(offset));
    }

    /// <summary>"MM": big-endian.</summary>
    public class MotorolaValues : IByteConversion
    {
        public ushort ToUInt16(byte[] b, int offset) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(offset));
        public uint ToUInt32(byte[] b, int offset) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(offset));
        public int ToInt32(byte[] b, int offset) => BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(offset));
    }
}
