/*
 * Converts between image files and ImageMemory. read checks the first four bytes for a little- or
 * big-endian TIFF header and hands the stream to TiffReader, else decodes it with StbImageSharp
 * into an 8-bit image. write collects directory entries, sorts them, works out where each
 * out-of-line value and the pixel strip will sit, then writes header, directory, values and
 * pixels, so every offset is known before any byte is written.
 */
using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;
using CALTADEX.ImageKit.Internal;
using CALTADEX.ImageKit.Internal.Tiff;
using StbImageSharp;

namespace CALTADEX.ImageKit;

/// <summary>
/// Reads TIFF (also .gel and .tlcal, which are TIFF) through TiffReader and PNG/JPEG through
/// StbImageSharp (as 8-bit grey); writes an uncompressed little-endian TIFF that keeps the XMP and
/// JSON elements and the calibration.
/// </summary>
public static class ImageIO
{
    public static ImageMemory read(string path)
    {
        using var stream = File.OpenRead(path);
        var head = new byte[4];
        int n = stream.Read(head, 0, 4);
        // Rewinds so both readers see the file from its header; a file shorter than four bytes
        // goes to StbImageSharp.
        stream.Position = 0;
        if (n == 4 && ((head[0] == 'I' && head[1] == 'I' && head[2] == 42 && head[3] == 0) ||
                       (head[0] == 'M' && head[1] == 'M' && head[2] == 0 && head[3] == 42)))
        {
            return TiffReader.Read(stream, ImageLoadSkipSections.None);
        }

        ImageResult image;
        try
        {
            // Grey gives one byte per pixel, row by row, which the loop below indexes as
            // y·Width+x.
            image = ImageResult.FromStream(stream, ColorComponents.Grey);
        }
        catch (Exception x)
        {
            // Any decode failure becomes ImageLoadException with the cause kept as inner
            // exception.
            throw new ImageLoadException("UnsupportedFormat", x);
        }
        var mem = new ImageMemory(image.Width, image.Height, ImageMemoryDepth.EightBit);
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                mem.SetPixelValueUnchecked(image.Data[y * image.Width + x], x, y);
        return mem;
    }

    public static void write(ImageMemory mem, string path)
    {
        using var stream = File.Create(path);
        write(mem, stream, Path.GetExtension(path));
    }

    private sealed record Entry(TagId Id, TiffType Type, uint Count, byte[] Data, bool OutOfLine = false);

    /// <summary>
    /// Writes a TIFF whatever the extension (read sniffs the content). A 2019 CAL XML
    /// in XMPElement also goes into the MolecularDynamicsCalibration tag, where TiffReader takes the
    /// calibration from, unless a calibration of another kind has been set (the image's Calibration is
    /// not the identity): that one is written as GrayResponseCurve.
    /// </summary>
    public static void write(ImageMemory mem, Stream stream, string extension)
    {
        // The whole image is one strip: e.g. 100×50 at 16 bits is 10000 bytes.
        int pixelBytes = mem.Width * mem.Height * mem.BytesPerPixel;
        // PhotometricInterpretation defaults to 1 when the image has none; the StripOffsets value
        // is a placeholder replaced once the layout is known.
        var entries = new List<Entry>
        {
            new(TagId.ImageWidth, TiffType.Long, 1, Longs((uint)mem.Width)),
            new(TagId.ImageLength, TiffType.Long, 1, Longs((uint)mem.Height)),
            new(TagId.BitsPerSample, TiffType.Short, 1, Shorts((ushort)(mem.BytesPerPixel * 8))),
            new(TagId.Compression, TiffType.Short, 1, Shorts(1)),
            new(TagId.PhotometricInterpretation, TiffType.Short, 1,
                Shorts((ushort)(mem.Tags.TryGetValue(CustomTags.PhotometricInterpretationKey, out var photometric) ? photometric : 1))),
            new(TagId.StripOffsets, TiffType.Long, 1, Longs(0)), // set below
            new(TagId.SamplesPerPixel, TiffType.Short, 1, Shorts(1)),
            new(TagId.RowsPerStrip, TiffType.Long, 1, Longs((uint)mem.Height)),
            new(TagId.StripByteCounts, TiffType.Long, 1, Longs((uint)pixelBytes)),
        };
        AddRational(entries, mem, CustomTags.HorizontalResolution, TagId.XResolution);
        AddRational(entries, mem, CustomTags.VerticalResolution, TagId.YResolution);
        AddRational(entries, mem, CustomTags.HorizontalPosition, TagId.XPosition);
        AddRational(entries, mem, CustomTags.VerticalPosition, TagId.YPosition);
        if (mem.Tags.TryGetValue(CustomTags.ResolutionUnit, out var unit))
            entries.Add(new(TagId.ResolutionUnit, TiffType.Short, 1, Shorts((ushort)unit)));

        // A CAL element counts only when its table has an entry for each pixel value (more than
        // 255 for 8-bit) and no other calibration has been set.
        bool calXml = mem.XMPElement?.Name.LocalName == "CAL" && mem.Calibration.IsIdentity &&
                      (mem.XMPElement.Element("table")?.Elements().Count() ?? 0) > mem.MaximumPossiblePixelValue;
        if (!calXml && !mem.Calibration.IsIdentity)
        {
            var curve = Enumerable.Range(0, mem.Calibration.Length).Select(i => mem.Calibration[i]).ToArray();
            double max = curve.Where(double.IsFinite).Select(Math.Abs).DefaultIfEmpty(0).Max();
            // Picks the largest d from 1 to 5 with max·10^d ≤ int.MaxValue, else 0: a maximum of
            // 1234.5 gives 5 (stored 123450000), 30000 gives 4. Negative values keep their bits
            // through int to uint, so read as Slong they come back negative; non-finite values
            // become 0.
            int decimals = Enumerable.Range(0, 6).Last(d => d == 0 || max * Math.Pow(10, d) <= int.MaxValue);
            var values = curve.Select(v => double.IsFinite(v) ? (uint)(int)Math.Round(v * Math.Pow(10, decimals)) : 0).ToArray();
            // The decimal count tells the reader to divide each stored value by 10 to that power.
            entries.Add(new(TagId.GrayResponseUnit, TiffType.Short, 1, Shorts((ushort)decimals)));
            // Long where no value is negative, which the image server's reader also takes.
            var type = curve.Any(v => v < 0) ? TiffType.Slong : TiffType.Long;
            entries.Add(new(TagId.GrayResponseCurve, type, (uint)values.Length, Longs(values)));
        }

        // TiffReader takes the XMP and JSON blobs from the entry's offset whatever their length, so
        // they are always stored out of line.
        if (mem.XMPElement != null)
        {
            var xmp = Encoding.UTF8.GetBytes(mem.XMPElement.ToString(SaveOptions.DisableFormatting));
            entries.Add(new(TagId.ExtendedBlob, TiffType.Byte, (uint)xmp.Length, xmp, true));
            // The same bytes as the XMP blob, so the XML is stored twice.
            if (calXml) entries.Add(new(TagId.MolecularDynamicsCalibration, TiffType.Undefined, (uint)xmp.Length, xmp));
        }
        if (mem.JSONElement != null)
        {
            var json = Encoding.UTF8.GetBytes(mem.JSONElement);
            entries.Add(new(TagId.JSONBlob, TiffType.Undefined, (uint)json.Length, json, true));
        }
        // TIFF readers expect entries in ascending tag order; sorting comes before the offsets so
        // those follow directory order.
        entries.Sort((a, b) => a.Id.CompareTo(b.Id));

        // Layout: header, directory, out-of-line values, pixels.
        uint next = (uint)(8 + 2 + entries.Count * 12 + 4);
        // A zero offset means the value sits inside its entry. Data starts after the 8-byte
        // header, 2-byte count, 12 bytes per entry and 4-byte next-directory offset: 10 entries
        // give 134. Each value is padded to an even length.
        var offsets = new uint[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Data.Length <= 4 && !entries[i].OutOfLine) continue;
            offsets[i] = next;
            next += (uint)(entries[i].Data.Length + (entries[i].Data.Length & 1));
        }
        int strip = entries.FindIndex(e => e.Id == TagId.StripOffsets);
        // The pixels follow the last out-of-line value; the new value is still 4 bytes, so the
        // offsets above stay valid.
        entries[strip] = entries[strip] with { Data = Longs(next) };

        var w = new BinaryWriter(stream);
        // Little-endian header with the first directory at offset 8, straight after it.
        w.Write("II"u8.ToArray());
        w.Write((ushort)42);
        w.Write(8u);
        w.Write((ushort)entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            w.Write((ushort)e.Id);
            w.Write((ushort)e.Type);
            w.Write(e.Count);
            // Inline values are left-aligned and padded with zeros to fill the 4-byte field.
            if (offsets[i] != 0) w.Write(offsets[i]);
            else w.Write(e.Data.Concat(new byte[4]).Take(4).ToArray());
        }
        w.Write(0u);
        for (int i = 0; i < entries.Count; i++)
        {
            if (offsets[i] == 0) continue;
            w.Write(entries[i].Data);
            // Matches the even rounding used when offsets were assigned.
            if ((entries[i].Data.Length & 1) == 1) w.Write((byte)0);
        }
        for (int y = 0; y < mem.Height; y++)
            for (int x = 0; x < mem.Width; x++)
            {
                // BinaryWriter writes ushort little-endian, matching the "II" header.
                if (mem.BytesPerPixel == 1) w.Write((byte)mem.GetPixelValueUncheckedS(x, y));
                else w.Write(mem.GetPixelValueUncheckedS(x, y));
            }
        w.Flush();
    }

    private static void AddRational(List<Entry> entries, ImageMemory mem, PolyDictionaryKey<RationalNumber> key, TagId id)
    {
        if (mem.Tags.TryGetValue(key, out var r))
            entries.Add(new(id, TiffType.Rational, 1, Longs((uint)r.Numerator, (uint)r.Denominator)));
    }

    private static byte[] Shorts(params ushort[] values)
    {
        var bytes = new byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), values[i]);
        return bytes;
    }

    private static byte[] Longs(params uint[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }
}
