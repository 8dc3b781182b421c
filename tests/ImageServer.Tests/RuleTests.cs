/*
 * Checks the image library beneath the server routes directly, without starting the server.
 * Hand-built TIFFs in both byte orders, with and without LZW and horizontal differencing, are read
 * through TIFF.IO, then written back and read again. The checksum test checks a written file
 * before and after one byte is flipped. The histogram test compares rebinning and auto-levels with
 * hand-summed bins, and Measure.measure runs on a 5 x 5 test image under each area and profile
 * background method. Every file goes into one temporary folder, dir, shared by all tests in the
 * class.
 */
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;
using CALTADEX.ImageServer;
using Xunit;
using Verification = CALTADEX.ImageLib.Mimera.MimeraHash.Verification;

namespace ImageServer.Tests;

/// <summary>The rules the routes rest on: TIFF reading and writing, the checksum, histograms, measure backgrounds.</summary>
public class RuleTests
{
    static readonly string dir = Directory.CreateTempSubdirectory("imgrules").FullName;

    /// <summary>Clear code, every byte as a 9-bit literal, end code: a valid TIFF LZW strip.</summary>
    static byte[] lzwLiterals(byte[] data)
    {
        var o = new List<byte>();
        int acc = 0, n = 0;
        // The codes are the clear code 256, each byte as its own value, then the end code 257.
        // With no matches ever emitted, the decoder's table grows by one entry per code and stays
        // within 9-bit codes for strips as short as the ones built here, which are at most 9
        // bytes.
        foreach (int c in new[] { 256 }.Concat(data.Select(b => (int)b)).Append(257))
        {
            // acc holds n bits not yet written, high bits first, and each new code is shifted in
            // below them. Example: the clear code 256 gives acc = 256 and n = 9, so one byte 0x80
            // is written and one zero bit is left over.
            acc = (acc << 9) | c; n += 9;
            for (; n >= 8; n -= 8) o.Add((byte)(acc >> (n - 8)));
            // Masking to the n leftover bits keeps acc below 2^8 before the next 9-bit shift, so
            // it never grows past 17 bits.
            acc &= (1 << n) - 1;
        }
        // The last partial byte is padded with zero bits on the right.
        if (n > 0) o.Add((byte)(acc << (8 - n)));
        return o.ToArray();
    }

    /// <summary>
    /// A hand-built TIFF, one row a strip: StripOffsets as two SHORTs in the entry, StripByteCounts
    /// LONG, Software "abc" inline, ResolutionUnit 2, WhitePoint two RATIONALs (1/2, 3/4).
    /// </summary>
    static byte[] tiff(bool mm, int bits, int spp, int w, int h, ushort[] px, bool lzw, bool predictor)
    {
        var b = new List<byte>();
        // u16 and u32 append to whatever list b points to at the moment of the call, in the chosen
        // byte order; the IFD offset patch at the end relies on that.
        void u16(int v) { if (mm) { b.Add((byte)(v >> 8)); b.Add((byte)v); } else { b.Add((byte)v); b.Add((byte)(v >> 8)); } }
        void u32(int v) { if (mm) { u16(v >> 16); u16(v & 0xFFFF); } else { u16(v & 0xFFFF); u16(v >> 16); } }
        // The header is the byte-order mark, 42, and a zero IFD offset that is patched once the
        // IFD position is known.
        b.AddRange(mm ? "MM"u8.ToArray() : "II"u8.ToArray()); u16(42); u32(0);
        var offsets = new List<int>(); var counts = new List<int>();
        // Each row becomes its own strip, so RowsPerStrip is 1 and there are h strips.
        for (int y = 0; y < h; y++)
        {
            var raw = new List<byte>();
            for (int i = 0; i < w * spp; i++)
            {
                int v = px[y * w * spp + i];
                // Horizontal differencing: every sample after the first pixel of a row holds its
                // difference from the same channel one pixel to the left, wrapped to 8 or 16 bits.
                // Example: 8-bit samples 44 then 10 store 10 - 44, which is 222 after masking with
                // 0xFF.
                if (predictor && i >= spp) v = (v - px[y * w * spp + i - spp]) & (bits > 8 ? 0xFFFF : 0xFF);
                if (bits <= 8) raw.Add((byte)v);
                else if (mm) { raw.Add((byte)(v >> 8)); raw.Add((byte)v); }
                else { raw.Add((byte)v); raw.Add((byte)(v >> 8)); }
            }
            var data = lzw ? lzwLiterals(raw.ToArray()) : raw.ToArray();
            // The offset is taken before the strip is appended, so it marks the strip's first byte
            // in the file.
            offsets.Add(b.Count); counts.Add(data.Length); b.AddRange(data);
        }
        // StripByteCounts holds h LONGs, more than fit inside an entry, so they are written here
        // and the entry points at countsPos.
        int countsPos = b.Count;
        counts.ForEach(u32);
        int whitePos = b.Count;
        // WhitePoint as two RATIONALs, numerator then denominator: 1/2 and 3/4.
        foreach (int v in new[] { 1, 2, 3, 4 }) u32(v);
        int ifd = b.Count;
        // Type codes: 2 ASCII, 3 SHORT, 4 LONG, 5 RATIONAL. StripOffsets writes offsets[0] and
        // offsets[1] inline as two SHORTs, so the builder expects h = 2 and strip offsets below
        // 65536.
        var e = new List<(int tag, int type, int count, Action val)> {
            (256, 4, 1, () => u32(w)), (257, 4, 1, () => u32(h)), (258, 3, 1, () => u16(bits)),
            (259, 3, 1, () => u16(lzw ? 5 : 1)), (262, 3, 1, () => u16(spp == 3 ? 2 : 1)),
            (273, 3, 2, () => { u16(offsets[0]); u16(offsets[1]); }), (277, 3, 1, () => u16(spp)),
            (278, 3, 1, () => u16(1)), (279, 4, 2, () => u32(countsPos)), (296, 3, 1, () => u16(2)),
            (305, 2, 4, () => b.AddRange("abc\0"u8.ToArray())),
        };
        // Entries must be in ascending tag order, so Predictor 317 is added before WhitePoint 318.
        if (predictor) e.Add((317, 3, 1, () => u16(2)));
        e.Add((318, 5, 2, () => u32(whitePos)));
        // The IFD starts with its entry count.
        u16(e.Count);
        foreach (var (tag, type, count, val) in e)
        {
            u16(tag); u16(type); u32(count);
            // A value shorter than four bytes is left-justified in the entry's value field and
            // zero-padded by the loop below.
            int start = b.Count; val();
            while (b.Count < start + 4) b.Add(0);
        }
        // A next-IFD offset of 0 ends the file after one page.
        u32(0);
        var bytes = b.ToArray();
        // Pointing b at a fresh list lets the same u32 serialise the IFD offset in the file's byte
        // order; its four bytes then overwrite the zero placeholder at offset 4.
        var head = new List<byte>(); b = head; u32(ifd);
        head.CopyTo(bytes, 4);
        return bytes;
    }

    [Theory]
    [InlineData(true, 16, 1, false, false)]
    [InlineData(false, 8, 1, true, false)]
    [InlineData(false, 8, 3, true, true)]
    [InlineData(true, 16, 1, true, true)]
    public async Task TiffByteOrdersLzwAndPredictorReadAndWriteBack(bool mm, int bits, int spp, bool lzw, bool predictor)
    {
        // max is the largest sample value: 255 for 8 bits or 65535 for 16 bits.
        int w = 3, h = 2, max = (1 << bits) - 1;
        // Sample values are spread over the whole range, and the factor 97 for 16 bits pushes them
        // into the high byte so byte order matters. Example: i = 0 gives 300, kept modulo 256 as
        // 44 for 8 bits, and 29100 for 16 bits.
        var px = Enumerable.Range(0, w * h * spp).Select(i => (ushort)((i * 7919 + 300) * (bits > 8 ? 97 : 1) % (max + 1))).ToArray();
        var path = Path.Combine(dir, $"t{mm}{bits}{spp}{lzw}{predictor}.tif");
        File.WriteAllBytes(path, tiff(mm, bits, spp, w, h, px, lzw, predictor));
        var page = (await CALTADEX.ImageLib.TIFF.IO.read(path)).page[0];
        Assert.Equal(px, page.pixels);
        // Metadata is keyed by the decimal tag number. Software comes back without its NUL
        // terminator, and WhitePoint's RATIONALs come back as doubles.
        Assert.Equal("abc", page.metadata["305"]);
        Assert.Equal(new[] { 0.5, 0.75 }, page.metadata["318"]);

        // the writer keeps pixels and Software, and ResolutionUnit 2 does not become SampleFormat 2
        var copy = path + ".tif";
        await CALTADEX.ImageLib.TIFF.IO.write(new Image("TIFF", path, new[] { page }, Verification.NotApplicable), copy);
        var again = (await CALTADEX.ImageLib.TIFF.IO.read(copy)).page[0];
        Assert.Equal(px, again.pixels);
        Assert.Equal("abc", again.metadata["305"]);
        Assert.Equal(new ushort[] { 1 }, again.metadata["339"]);
    }

    [Fact]
    public async Task ChecksumVerifiesWrittenFilesAndCatchesChanges()
    {
        // Asking for Verified with tag 65280 in the metadata gives a file that reads back as
        // Verified.
        var page = new Page { width = 2, height = 2, bitsPerSample = 8, samplesPerPixel = 1, pixels = new ushort[] { 1, 2, 3, 4 }, calibration = new ZeroCal(255),
            metadata = new Dictionary<string, object> { ["65280"] = new byte[32] } };
        var path = Path.Combine(dir, "hashed.tif");
        await CALTADEX.ImageLib.TIFF.IO.write(new Image("TIFF", path, new[] { page }, Verification.Verified), path);
        Assert.Equal(Verification.Verified, (await CALTADEX.ImageLib.TIFF.IO.read(path)).cyverification);
        var bytes = File.ReadAllBytes(path);
        // The first pixel is 1, so flipping its low bit makes it 0 while nothing else in the file
        // changes.
        bytes[8] ^= 1; // first pixel
        File.WriteAllBytes(path, bytes);
        Assert.Equal(Verification.NotVerified, (await CALTADEX.ImageLib.TIFF.IO.read(path)).cyverification);
        // With tag 65280 removed, the same Verified request gives a file that reads as
        // NotApplicable.
        page.metadata.Clear();
        await CALTADEX.ImageLib.TIFF.IO.write(new Image("TIFF", path, new[] { page }, Verification.Verified), path);
        Assert.Equal(Verification.NotApplicable, (await CALTADEX.ImageLib.TIFF.IO.read(path)).cyverification);
    }

    [Fact]
    public void HistogramRebinsWithinTheRoiAndAutoLevelsClipsOutliers()
    {
        long[] counts = { 5, 0, 3, 2, 0, 0, 7, 1 };
        // The bin sums are 5 + 0 + 3 = 8, 2 + 0 + 0 = 2 and 7 + 1 = 8; eight values over three
        // bins leave the last bin one value short.
        Assert.Equal(new long[] { 8, 2, 8 }, Histogram.histogram(counts, 3, null));      // 0-2, 3-5, 6-7
        // Only values 2 to 5 count: 3 + 2 = 5 and 0 + 0 = 0.
        Assert.Equal(new long[] { 5, 0 }, Histogram.histogram(counts, 2, new[] { 2, 5 })); // 2-3, 4-5
        var wide = new long[256];
        wide[0] = wide[255] = 1;
        for (int v = 10; v <= 20; v++) wide[v] = 100;
        // The single counts at 0 and 255 are 2 of 1102 samples, so auto-levels drops them and
        // returns the span of the 100-count block.
        var r = Histogram.autoLevels(wide);
        Assert.Equal((10, 20), (r.lo, r.hi));
    }

    /// <summary>5 x 5: border 10, inner 3 x 3 at 50 with 90 in the centre.</summary>
    static Image spot()
    {
        var px = new ushort[25];
        // Sums used by the measure tests: the whole image is 16 x 10 + 8 x 50 + 90 = 650, and the
        // inner 3 x 3 square is 8 x 50 + 90 = 490.
        for (int i = 0; i < 25; i++) { int x = i % 5, y = i / 5; px[i] = (ushort)(x == 2 && y == 2 ? 90 : x is > 0 and < 4 && y is > 0 and < 4 ? 50 : 10); }
        return new Image("TIFF", "", new[] { new Page { width = 5, height = 5, bitsPerSample = 8, samplesPerPixel = 1, pixels = px, calibration = new ZeroCal(255), metadata = new() } }, Verification.NotApplicable);
    }
    /// <summary>
    /// A rect is given by two corners: rect(0, 0, 5, 5) covers all 25 pixels, rect(1, 1, 4, 4) the
    /// inner 9, and rect(0, 0, 1, 5) column 0, whose pixels are all 10.
    /// </summary>
    static MeasureShape rect(double x0, double y0, double x1, double y1) => new() { kind = "rect", points = new CALTADEX.f.vec2[] { new(x0, y0), new(x1, y1) } };

    [Theory]
    [InlineData("edge-average", 0, 650 - 10 * 25, 2)] // full image: the edge is the border
    [InlineData("surface-min", 1, 490 - 50 * 9, 2)]   // inner square: its lowest pixel
    [InlineData("shape-mean", 1, 490 - 10 * 9, 2)]    // the mean of the background shape (column 0)
    [InlineData("shape-mean", 1, 490)]                // no background shape: no background
    public void AreaBackgrounds(string method, int shape, double volume, params int[] bgShapes)
    {
        var shapes = new[] { rect(0, 0, 5, 5), rect(1, 1, 4, 4), rect(0, 0, 1, 5) };
        var bg = new BackgroundProps { backgroundMethod = method, backgroundShape = bgShapes };
        // Results are indexed by slice, then by shape. backgroundShape holds indices into shapes,
        // so 2 picks column 0.
        var r = Measure.measure(spot(), new[] { new ImageSlice { page = 0, intensity = "zero-background" } }, new[] { bg }, shapes);
        Assert.Equal(volume, ((AreaMeasurement)r[0][shape]).volume);
    }

    [Theory]
    [InlineData("rubber-band", null)]
    [InlineData("constant-value", "profile-minimum")]
    public void ProfileBackgrounds(string method, string? constant)
    {
        // A one-pixel-wide line along row 2 samples 10, 50, 90, 50, 10.
        var line = new MeasureShape { kind = "line", curveWidth = 1, points = new CALTADEX.f.vec2[] { new(0, 2), new(4, 2) } };
        var bg = new BackgroundProps { backgroundMethod = method, constantValue = constant };
        var r = (LineMeasurement)Measure.measure(spot(), new[] { new ImageSlice { page = 0, intensity = "zero-background" } }, new[] { bg }, new[] { line })[0][0];
        // Both methods take 10 as the background: the rubber band between two equal end values is
        // flat at 10, and the profile minimum is 10.
        Assert.Equal(new[] { 0, 40, 80, 40, 0 }, r.profile.Select(v => (int)v));
    }
}
