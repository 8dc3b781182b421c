/*
 * Checks ImageIO reading and writing and the calibration-info XML. A written 8- or 16-bit image
 * must come back with its pixels, tags, XMP, JSON and calibration table. Hand-built files from the
 * TiffFiles helpers cover four cases: big-endian 16-bit data with an extra sample and a
 * calibration blob, LZW with horizontal differencing and gel tags, PNG input, and a file that is
 * not an image. The last test writes CalibrationInfo to a file, reads it back, and parses an older
 * XML form that falls back to defaults.
 */
using System.Text;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using CALTADEX.ImageKit;
using Xunit;
using static TiffFiles;

public class ImageIOTests
{
    [Theory]
    [InlineData(ImageMemoryDepth.EightBit)]
    [InlineData(ImageMemoryDepth.SixteenBit)]
    public void WrittenTiffReadsBackWithItsElements(ImageMemoryDepth depth)
    {
        var mem = new ImageMemory(5, 3, depth);
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 5; x++)
                mem.SetPixelValueUnchecked((ushort)((x * 50 + y * 7) * (depth == ImageMemoryDepth.EightBit ? 1 : 250)), x, y);
        // Photometric 0 means white is zero, which reads back as BlackOnWhitePhotometricInterp.
        mem.Tags.Add(CustomTags.PhotometricInterpretationKey, 0);
        mem.Tags.Add(CustomTags.ResolutionUnit, ResolutionUnit.Centimeter);
        // 300/2 reads back as the decimal 150.
        mem.Tags.Add(CustomTags.HorizontalResolution, new RationalNumber(300, 2));
        mem.XMPElement = new XElement("x", new XAttribute("a", "b"));
        mem.JSONElement = "{\"k\":1}";
        // Examples: raw 200 maps to 97 and raw 0 to -3, and both are checked after the round trip.
        mem.Calibration = new CalibrationTable(mem.MaximumPossiblePixelValue + 1, raw => raw * 0.5 - 3);
        var path = Temp("a.tif");
        ImageIO.write(mem, path);

        var back = ImageIO.read(path);
        Assert.Equal((5, 3, depth), (back.Width, back.Height, back.Depth));
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 5; x++)
                Assert.Equal(mem.GetPixelValueS(x, y), back.GetPixelValueS(x, y));
        Assert.True(back.BlackOnWhitePhotometricInterp);
        Assert.True(back.Tags.TryGetValue(CustomTags.HorizontalResolution, out var res));
        Assert.Equal(150, res.DecimalValue);
        Assert.Equal("b", back.XMPElement!.Attribute("a")!.Value);
        Assert.Equal("{\"k\":1}", back.JSONElement);
        Assert.Equal(mem.Calibration[200], back.Calibration[200], 5);
        Assert.Equal(-3, back.Calibration[0], 5);
        // A coordinate outside the 5 x 3 image reads as 0.
        Assert.Equal(0, back.GetPixelValueS(9, 9));
    }

    [Fact]
    public void BigEndianSixteenBitWithAlphaAndNldCalibration()
    {
        const bool big = true;
        byte[] Doubles(params double[] v) => v.SelectMany(d => BitConverter.GetBytes(d)).ToArray();
        // A 3 x 2 image with two 16-bit samples per pixel, ExtraSamples (338) of 2 and Photometric
        // 1. Tags 65103 and 65104 each hold two doubles as UNDEFINED bytes, and every pixel's
        // second sample is 999.
        var file = Build(big, [
            Short(256, big, 3), Short(257, big, 2), Short(258, big, 16, 16), Short(262, big, 1),
            Short(277, big, 2), Short(338, big, 2),
            Rational(282, big, 72, 1), Short(296, big, 2),
            new Field(65103, 7, 16, Doubles(0, 10)), new Field(65104, 7, 16, Doubles(0, 65535)),
        ], new ushort[] { 1, 258, 65535, 0, 32768, 7 }.SelectMany(v => Bytes(big, v, 2).Concat(Bytes(big, 999, 2))).ToArray());
        var mem = ImageIO.read(Temp("b.tif", file));

        Assert.Equal(ImageMemoryDepth.SixteenBit, mem.Depth);
        // Only the first sample of each pixel is kept; the 999s do not appear.
        Assert.Equal(new double[] { 1, 258, 65535, 0, 32768, 7 },
            new[] { (0, 0), (1, 0), (2, 0), (0, 1), (1, 1), (2, 1) }.Select(p => mem.GetPixelValueS(p.Item1, p.Item2)));
        Assert.True(mem.Tags.TryGetValue(CustomTags.HorizontalResolution, out var res));
        Assert.Equal((72, 1), (res.Numerator, res.Denominator));
        // Photometric 1 is black-is-zero.
        Assert.False(mem.BlackOnWhitePhotometricInterp);
        // The two blobs pair raw 0 and 65535 with 0 and 10, so 65535 gives 10 and 32768 gives
        // about 5.
        Assert.Equal(10, mem.Calibration[65535], 6);
        Assert.Equal(5, mem.Calibration[32768], 3);

        // A calibration blob that is not a table of doubles leaves the identity.
        var bad = Build(big, [Short(256, big, 1), Short(257, big, 1), Short(258, big, 16),
            new Field(65103, 7, 3, [1, 2, 3]), new Field(65104, 7, 3, [1, 2, 3])], Bytes(big, 9, 2));
        // Three bytes cannot hold even one double, so raw 9 reads as 9.
        Assert.Equal(9, ImageIO.read(Temp("g.tif", bad)).Calibration[9]);
    }

    [Fact]
    public void LzwWithHorizontalDifferencingAndGelScale()
    {
        const bool big = false;
        var pixels = new byte[] { 10, 20, 30, 200, 100, 0 };
        // Running sums undo the differences: 10, 10 + 10, 20 + 10 on the first row and 200, 200 -
        // 100, 100 - 100 on the second, wrapping modulo 256.
        var diffs = new byte[] { 10, 10, 10, 200, unchecked((byte)-100), unchecked((byte)-100) };
        // Compression 5 is LZW and Predictor 2 is horizontal differencing; tags 33445 and 33446
        // carry the values 2 and 1/4.
        var file = Build(big, [
            Short(256, big, 3), Short(257, big, 2), Short(258, big, 8), Short(259, big, 5), Short(317, big, 2),
            Long(33445, big, 2), Rational(33446, big, 1, 4),
        ], Lzw(diffs));
        var mem = ImageIO.read(Temp("c.gel", file));

        Assert.Equal(pixels.Select(p => (double)p),
            Enumerable.Range(0, 6).Select(i => mem.GetPixelValueS(i % 3, i / 3)));
        // Under these two tags, raw 200 is expected to map to 200 x 200 / 4 = 10000.
        Assert.Equal(200.0 * 200 / 4, mem.Calibration[200]);
    }

    [Fact]
    public void PngIsReadAsGreyAndOtherContentIsRejected()
    {
        var mem = ImageIO.read(Temp("d.png", Png(2, 2, [0, 50, 100, 255])));
        // Pixels are in row-major order: (0, 1) is the third value, 100, and (1, 1) the fourth,
        // 255.
        Assert.Equal((ImageMemoryDepth.EightBit, 100.0, 255.0), (mem.Depth, mem.GetPixelValueS(0, 1), mem.GetPixelValueS(1, 1)));

        // Text under a .tif name is rejected with ImageLoadException.
        Assert.Throws<ImageLoadException>(() => ImageIO.read(Temp("e.tif", Encoding.ASCII.GetBytes("not an image"))));
    }

    [Fact]
    public void CalibrationInfoXmlIsWrittenIntoTheImageAndReadBack()
    {
        var mem = new ImageMemory(2, 1, ImageMemoryDepth.EightBit);
        mem.SetPixelValueUnchecked(9, 1, 0);
        var info = new CalibrationInfo
        {
            imageMemory = mem, ProcessCode = "PC1", timestamp = "2020-01-02", manuallyInverted = true,
            curveType = CurveType.POLY2,
            wedge = new StepWedge { name = "W", steps = [0.5, 1.5], unitName = "Density", unitSymbol = "D" },
            lookupTable = Enumerable.Range(0, 256).Select(i => i / 100.0).ToArray(),
        };
        var path = Temp("f.tlcal");
        // The stream is closed before the file is read back.
        using (var s = File.Create(path)) IO.writeCalibrationInfo(s, info);

        var back = IO.calibrationInfo(path);
        Assert.Equal(("PC1", "2020-01-02", true, CurveType.POLY2), (back.ProcessCode, back.timestamp, back.manuallyInverted, back.curveType));
        Assert.Equal(("W", "Density", "D"), (back.wedge!.name, back.wedge.unitName, back.wedge.unitSymbol));
        Assert.Equal([0.5, 1.5], back.wedge.steps!);
        Assert.Equal(info.lookupTable, back.lookupTable!);
        Assert.Equal(9, back.imageMemory!.GetPixelValueS(1, 0));
        // The lookup table i / 100 becomes the image's calibration, so 255 maps to 2.55.
        Assert.Equal(2.55, back.imageMemory.Calibration[255], 9);

        // An older layout: curve type in the curved attribute, an empty wedge, and x/y table rows.
        // Missing names fall back to UNNAMED and N/A, and the x and y values come back in document
        // order as the table.
        var old = IO.calibrationInfo(XElement.Parse("<CAL curved=\"LOG\"><wedge/><table><x>1</x><y>2.5</y></table></CAL>"));
        Assert.Equal((CurveType.LOG, "UNNAMED", "N/A"), (old.curveType, old.wedge!.name, old.ProcessCode));
        Assert.Equal([1, 2.5], old.lookupTable!);
    }
}
