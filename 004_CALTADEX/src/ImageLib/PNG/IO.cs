/*
 * Builds a PNG by hand. writePNG writes the signature, an IHDR chunk for 8-bit truecolour, a
 * single IDAT chunk holding every row zlib-compressed behind a filter byte of 0, and an empty
 * IEND. Each chunk passes through chunk, which frames it with its length, type and CRC-32. The
 * CRC-32 comes from a table built once when the class is first used.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace CALTADEX.ImageLib.PNG
{
    /// <summary>Writes 8-bit RGB pixel data as a PNG file.</summary>
    public static class IO
    {
        /// <summary>
        /// rgb holds width*3 bytes a row, no padding; the height is rgb.Length / (3*width).
        /// </summary>
        public static void writePNG(Stream dest, byte[] rgb, uint width)
        {
            // Height rounds down, so trailing bytes that do not fill a whole row are dropped;
            // width 4 with 40 bytes gives rows of 12 bytes and h = 3.
            int w = (int)width, h = rgb.Length / (3 * w);
            dest.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
            ihdr[8] = 8; // bit depth
            ihdr[9] = 2; // colour type: truecolour
            chunk(dest, "IHDR", ihdr);
            var z = new MemoryStream();
            // leaveOpen is true so that disposing zs flushes the compressed data into z but keeps
            // z readable for ToArray below.
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true))
            {
                for (int y = 0; y < h; y++)
                {
                    zs.WriteByte(0); // filter: none
                    zs.Write(rgb, y * w * 3, w * 3);
                }
            }
            chunk(dest, "IDAT", z.ToArray());
            chunk(dest, "IEND", Array.Empty<byte>());
        }

        static void chunk(Stream dest, string type, byte[] data)
        {
            var head = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            dest.Write(head);
            dest.Write(data);
            // The CRC covers the type bytes and the data but not the length field; it starts from
            // all ones and is inverted at the end.
            uint crc = crc32(crc32(0xFFFFFFFF, head.AsSpan(4)), data) ^ 0xFFFFFFFF;
            var c = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(c, crc);
            dest.Write(c);
        }

        static readonly uint[] table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            // Reflected CRC-32 polynomial; each entry is n with eight bits shifted through the
            // register.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint crc32(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (byte b in data) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
