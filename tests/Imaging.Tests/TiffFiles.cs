/*
 * Builds tiny image files byte by byte for tests. The field helpers encode TIFF values through
 * Bytes in the chosen byte order. Build lays out one directory with its out-of-line values and
 * puts the strip last. Lzw encodes data as plain 9-bit codes, Png wraps grey pixels in a minimal
 * PNG, and Temp gives each file a fresh directory.
 */
using System.Buffers.Binary;
using System.IO.Compression;

/// <summary>Builds small TIFF (and PNG) files by hand, in either byte order.</summary>
static class TiffFiles
{
    public record Field(ushort Id, ushort Type, uint Count, byte[] Value);

    public static Field Short(ushort id, bool big, params ushort[] v) =>
        new(id, 3, (uint)v.Length, v.SelectMany(x => Bytes(big, x, 2)).ToArray());

    public static Field Long(ushort id, bool big, uint v) => new(id, 4, 1, Bytes(big, v, 4));

    public static Field Rational(ushort id, bool big, uint num, uint den) =>
        new(id, 5, 1, Bytes(big, num, 4).Concat(Bytes(big, den, 4)).ToArray());

    public static byte[] Bytes(bool big, ulong v, int size)
    {
        var b = new byte[8];
        // For big-endian, the value is shifted into the top bytes so that taking the first size
        // bytes keeps its low bytes: size 2 with 0x0102 gives 01 02.
        if (big) BinaryPrimitives.WriteUInt64BigEndian(b, v << (8 * (8 - size)));
        else BinaryPrimitives.WriteUInt64LittleEndian(b, v);
        return b.Take(size).ToArray();
    }

    /// <summary>Header, directory (plus StripOffsets), out-of-line values, then the strip.</summary>
    public static byte[] Build(bool big, IEnumerable<Field> fields, byte[] strip)
    {
        var all = fields.ToList();
        // StripOffsets gets a zero placeholder because the strip's position is only known once the
        // out-of-line values are laid out; it is patched in dir below.
        all.Add(new Field(273, 4, 1, new byte[4]));
        // Entries are written in ascending tag order.
        all.Sort((a, b) => a.Id.CompareTo(b.Id));
        var extra = new MemoryStream();
        // Out-of-line data follows the 8-byte header, the 2-byte count, 12 bytes per entry and the
        // 4-byte next-directory offset: 3 entries give 8+2+36+4 = 50.
        uint extraStart = (uint)(8 + 2 + all.Count * 12 + 4);
        var ifd = new MemoryStream();
        ifd.Write(Bytes(big, (ulong)all.Count, 2));
        foreach (var f in all)
        {
            ifd.Write(Bytes(big, f.Id, 2));
            ifd.Write(Bytes(big, f.Type, 2));
            ifd.Write(Bytes(big, f.Count, 4));
            // Values of up to 4 bytes are zero-padded inline. Longer ones are appended to extra,
            // and the entry holds their offset.
            if (f.Id == 273) ifd.Write(new byte[4]);
            else if (f.Value.Length <= 4) ifd.Write(f.Value.Concat(new byte[4]).Take(4).ToArray());
            else { ifd.Write(Bytes(big, extraStart + (uint)extra.Length, 4)); extra.Write(f.Value); }
        }
        // A zero next-directory offset makes this the only directory.
        ifd.Write(new byte[4]);
        var file = new MemoryStream();
        file.Write(big ? "MM\0*"u8 : "II*\0"u8);
        file.Write(Bytes(big, 8, 4));
        var dir = ifd.ToArray();
        uint stripAt = extraStart + (uint)extra.Length;
        // The value field sits 8 bytes into its 12-byte entry, after the 2-byte entry count.
        int at = 2 + all.FindIndex(f => f.Id == 273) * 12 + 8;
        Bytes(big, stripAt, 4).CopyTo(dir, at);
        file.Write(dir);
        file.Write(extra.ToArray());
        file.Write(strip);
        return file.ToArray();
    }

    /// <summary>TIFF LZW of the bytes as literal codes only (9 bits, MSB first): Clear, codes, EndOfInformation.</summary>
    public static byte[] Lzw(byte[] data)
    {
        var codes = new[] { 256 }.Concat(data.Select(b => (int)b)).Append(257).ToArray();
        // Shift 8-i takes bit 8 first, so each code is emitted most significant bit first.
        var bits = codes.SelectMany(c => Enumerable.Range(0, 9).Select(i => (c >> (8 - i)) & 1)).ToList();
        while (bits.Count % 8 != 0) bits.Add(0);
        // Zero padding fills the last byte, and bits are packed most significant first.
        return bits.Chunk(8).Select(c => (byte)c.Aggregate(0, (a, bit) => a << 1 | bit)).ToArray();
    }

    /// <summary>An 8-bit grey PNG (CRCs left zero: the reader does not check them).</summary>
    public static byte[] Png(int w, int h, byte[] grey)
    {
        var raw = new MemoryStream();
        // Each row is prefixed with filter type 0. leaveOpen keeps raw readable after disposing z
        // flushes it.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(grey, y * w, w); }
        byte[] Chunk(string type, byte[] data) =>
            Bytes(true, (ulong)data.Length, 4).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(data).Concat(new byte[4]).ToArray();
        // Bit depth 8 and colour type 0 (greyscale), then zero compression, filter and interlace.
        var ihdr = Bytes(true, (ulong)w, 4).Concat(Bytes(true, (ulong)h, 4)).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray();
        return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.Concat(Chunk("IHDR", ihdr))
            .Concat(Chunk("IDAT", raw.ToArray())).Concat(Chunk("IEND", [])).ToArray();
    }

    public static string Temp(string name, byte[]? content = null)
    {
        // A new directory per call keeps tests apart. With null content only the path is returned,
        // and no file is created.
        var dir = Path.Combine(Path.GetTempPath(), "imaging-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        if (content != null) File.WriteAllBytes(path, content);
        return path;
    }
}
