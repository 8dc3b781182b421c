/*
 * Runs each route of the image server, shared by the "server" collection, against small images
 * whose pixel values are known. The expected numbers can therefore be worked out by hand. Most
 * tests load a 16-bit gradient and share one slice that shows its full 0..570 range white on
 * black; shade turns a pixel value into the 8-bit grey that rendering should give. Answers come
 * back as JSON, or as PNG bytes decoded with StbImageSharp. Files are written into the fixture's
 * folder, and each test loads its own image before calling the route it checks.
 */
using System.Text.Json;
using CALTADEX.ImageLib;
using StbImageSharp;
using Xunit;

namespace ImageServer.Tests;

/// <summary>One test a route of the running server, each checked against values worked out from the pixels.</summary>
[Collection("server")]
public class RouteTests(ServerFixture s)
{
    /// <summary>16-bit grey, 8 x 6, pixel (x,y) = 10x + 100y (0..570).</summary>
    Task<string> gradient(string name) => ServerFixture.WriteTiff(Path.Combine(s.dir, name), 8, 6, 16, 1, (x, y, c) => 10 * x + 100 * y);
    /// <summary>
    /// The display range matches the gradient's full range, so 0 renders black and 570 white.
    /// </summary>
    static readonly object slice = new { page = 0, intensity = "zero-background", histo = new { lo = 0, hi = 570 }, color = "whiteOnBlack" };
    /// <summary>
    /// Example: shade(220) = round(255 * 220 / 570) = round(98.4) = 98.
    /// </summary>
    static int shade(int v) => (int)Math.Round(255.0 * v / 570);
    /// <summary>
    /// Values are read as doubles and truncated to int.
    /// </summary>
    static int[] ints(JsonElement e) => e.EnumerateArray().Select(x => (int)x.GetDouble()).ToArray();

    [Fact]
    public async Task LoadTiffGivesPageSliceAndInfo()
    {
        var path = await gradient("load.tif");
        var r = s.Load(path);
        Assert.Equal(8, r.GetProperty("image").GetProperty("page")[0].GetProperty("width").GetInt32());
        // The first slice's histogram range equals the gradient's minimum and maximum.
        var histo = r.GetProperty("slices")[0].GetProperty("histo");
        Assert.Equal((0, 570), (histo.GetProperty("lo").GetInt32(), histo.GetProperty("hi").GetInt32()));
        Assert.Equal(path, s.Get("/imageinfo").GetProperty("path").GetString());
        Assert.Equal("1.1", s.Get("/").GetProperty("version").GetString());
    }

    [Fact]
    public void AnUnwritableLogLosesItsLinesNotTheServer()
    {
        // the log is a folder: each line fails after five retries, 2.5 s
        using var logged = new ServerFixture("--log=" + s.dir);
        // Waits longer than one log line's 2.5 s of retries, then checks the server still answers.
        Thread.Sleep(4000);
        Assert.Equal("1.1", logged.Get("/").GetProperty("version").GetString());
    }

    [Fact]
    public async Task HistogramRoutesCountThePixels()
    {
        s.Load(await gradient("histo.tif"));
        // 24 pixels are below 300, 24 from 300 up
        Assert.Equal(new[] { 24, 24 }, ints(s.Post("/histogram", new { slice, buckets = 2, roi = new[] { 0, 599 } })));
        var auto = s.Post("/autohistogram", slice);
        Assert.Equal(570, auto.GetProperty("hi").GetInt32());
        // The optimal range for page 0 is again the gradient's full 0..570.
        var opt = s.Get("/optimalrange?page=0");
        Assert.Equal((0, 570), (opt.GetProperty("lo").GetInt32(), opt.GetProperty("hi").GetInt32()));
    }

    [Fact]
    public async Task IntensityReadsAPixelOrAGrey()
    {
        s.Load(await gradient("int.tif"));
        // Pixel (3,2) is 30 + 200 = 230; when grey is given instead of x and y, the value 77 comes
        // straight back.
        Assert.Equal(new[] { 230 }, ints(s.Post("/intensity", new { slice = new[] { slice }, x = 3, y = 2 })));
        Assert.Equal(new[] { 77 }, ints(s.Post("/intensity", new { slice = new[] { slice }, grey = 77 })));
    }

    [Fact]
    public async Task SquareRootGelSquaresBrightPixels()
    {
        // a .gel without calibration tags reads grey * grey * 2.3283971314147342e-5; 46341 * 46341 is past int.MaxValue
        var r = s.Load(await ServerFixture.WriteTiff(Path.Combine(s.dir, "bright.gel"), 2, 2, 16, 1, (x, y, c) => 46341));
        Assert.Equal(65535.0 * 65535 * 2.3283971314147342e-5, r.GetProperty("image").GetProperty("page")[0].GetProperty("maxValue").GetDouble(), 6);
        // The squared value is truncated to int on reading, giving 50002.
        Assert.Equal(new[] { 50002 }, ints(s.Post("/intensity", new { slice = new[] { slice }, x = 1, y = 1 })));
        var m = s.Post("/measure", new { slice = new[] { slice }, background = new[] { new { backgroundMethod = "constant-value", constantValue = "0" } },
            shapes = new[] { new { kind = "rect", points = new[] { new { x = 0.0, y = 0.0 }, new { x = 2.0, y = 2.0 } }, curveWidth = 0 } } })[0];
        // With a constant background of 0, the raw volume is four times the calibrated value.
        Assert.Equal(4 * 46341.0 * 46341 * 2.3283971314147342e-5, m[0].GetProperty("volumeRaw").GetDouble(), 6);
    }

    [Fact]
    public void FalseColorsSampleEachRamp()
    {
        var f = s.Get("/falsecolors");
        // Entry 2 of whiteOnBlack has green 128, and entry 1 of false1 is (0,128,128).
        Assert.Equal(128, f.GetProperty("whiteOnBlack")[2].GetProperty("g").GetInt32());
        Assert.Equal((0, 128, 128), (f.GetProperty("false1")[1].GetProperty("r").GetInt32(), f.GetProperty("false1")[1].GetProperty("g").GetInt32(), f.GetProperty("false1")[1].GetProperty("b").GetInt32()));
    }

    [Fact]
    public async Task RenderScalesThePixelsIntoAPng()
    {
        s.Load(await gradient("render.tif"));
        // A zero-sized rectangle renders the whole image; outputWidth 4 halves the 8x6 image to
        // 4x3.
        var props = new { r = new { x = 0, y = 0, w = 0, h = 0 }, slice = new[] { slice }, outputWidth = 4 };
        var r = await s.http.GetAsync("/render?props=" + Uri.EscapeDataString(JsonSerializer.Serialize(props)));
        byte[] png = await r.Content.ReadAsByteArrayAsync();
        Assert.Equal("IEND", System.Text.Encoding.ASCII.GetString(png, png.Length - 8, 4)); // no bytes after the last chunk
        // Decoded as RGB, pixel (x,y) of a w-wide image starts at byte (y * w + x) * 3.
        var img = ImageResult.FromMemory(png, ColorComponents.RedGreenBlue);
        Assert.Equal((4, 3), (img.Width, img.Height));
        // output (1,1) samples source (2,2) = 220
        Assert.Equal(shade(220), img.Data[(1 * 4 + 1) * 3]);
        Assert.Equal(shade(460), img.Data[(2 * 4 + 3) * 3 + 1]); // output (3,2) samples (6,4)

        var file = Path.Combine(s.dir, "out.png");
        // With fileOutput the PNG goes to that file and the answer echoes its path; at full width
        // 8, pixel (3,2) is 30 + 200 = 230.
        var w = s.Get("/render?props=" + Uri.EscapeDataString(JsonSerializer.Serialize(new { props.r, props.slice, outputWidth = 8, fileOutput = file })));
        Assert.Equal(file, w.GetProperty("fileOutput").GetString());
        Assert.Equal(shade(230), ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlue).Data[(2 * 8 + 3) * 3]);
    }

    [Fact]
    public async Task LineCutoutStraightensTheStripAlongThePoints()
    {
        s.Load(await gradient("cut.tif"));
        // A vertical line at x = 2 from y 0 to 6 with width 3 straightens into a 3-wide, 6-high
        // strip.
        var props = new { slice, points = new[] { new { x = 2.0, y = 0.0 }, new { x = 2.0, y = 6.0 } }, width = 3 };
        var png = await s.http.GetByteArrayAsync("/linecutout?props=" + Uri.EscapeDataString(JsonSerializer.Serialize(props)));
        var img = ImageResult.FromMemory(png, ColorComponents.RedGreenBlue);
        Assert.Equal((3, 6), (img.Width, img.Height));
        // row 1, column 2 lies at source (3,1) = 130
        Assert.Equal(shade(130), img.Data[(1 * 3 + 2) * 3]);
    }

    [Fact]
    public async Task MeasureGivesLineProfilesAndAreaSums()
    {
        s.Load(await gradient("measure.tif"));
        var r = s.Post("/measure", new
        {
            slice = new[] { slice },
            background = new[] { new { backgroundMethod = "constant-value", constantValue = "5" } },
            shapes = new object[] {
                new { kind = "line", points = new[] { new { x = 0.0, y = 0.0 }, new { x = 3.0, y = 0.0 } }, curveWidth = 1 },
                new { kind = "rect", points = new[] { new { x = 0.0, y = 0.0 }, new { x = 2.0, y = 2.0 } }, curveWidth = 0 },
            },
        })[0];
        // The line samples 0, 10, 20, 30, each less the constant background 5.
        Assert.Equal(new[] { -5, 5, 15, 25 }, ints(r[0].GetProperty("profile")));
        // The rectangle covers pixels 0, 10, 100 and 110: raw volume 220 and mean 55.
        Assert.Equal((4, 220.0, 55.0), (r[1].GetProperty("area").GetInt32(), r[1].GetProperty("volumeRaw").GetDouble(), r[1].GetProperty("mean").GetDouble()));
    }

    [Fact]
    public async Task AutoTraceOutlinesTheBrightRun()
    {
        s.Load(await gradient("trace.tif"));
        // from (7,5) = 570, threshold 50 keeps 520..570: row 5, x 2..7; the outline runs on pixel corners
        var r = s.Post("/autotrace", new { slice, x = 7, y = 5, threshold = 50, bounds = 21 });
        Assert.Equal(new[] { (2, 6), (8, 6) }, r.EnumerateArray().Select(p => (p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32())));
    }

    [Fact]
    public async Task EditCropsAndRefreshesTheHistogram()
    {
        s.Load(await gradient("edit.tif"));
        // One bucket over 0..1000 counts all 48 pixels.
        var h = new { slice, buckets = 1, roi = new[] { 0, 1000 } };
        Assert.Equal(new[] { 48 }, ints(s.Post("/histogram", h)));
        var r = s.Post("/edit", new { type = "crop", cropRect = new { x = 1, y = 1, w = 3, h = 2 } });
        Assert.Equal(3, r.GetProperty("image").GetProperty("page")[0].GetProperty("width").GetInt32());
        // After cropping, 3 * 2 = 6 pixels remain and the new (0,0) is old (1,1) = 110.
        Assert.Equal(new[] { 6 }, ints(s.Post("/histogram", h)));
        Assert.Equal(new[] { 110 }, ints(s.Post("/intensity", new { slice = new[] { slice }, x = 0, y = 0 })));
    }

    [Fact]
    public async Task WriteSavesTheEditsAndKeepsTheHistory()
    {
        s.Load(await gradient("write.tif"));
        s.Post("/edit", new { type = "flipx" });
        var out1 = Path.Combine(s.dir, "written.tif");
        s.Post("/write", new { path = out1 });
        s.Load(out1);
        var out2 = Path.Combine(s.dir, "written2.tif");
        s.Post("/write", new { path = out2 });
        var page = (await CALTADEX.ImageLib.TIFF.IO.read(out2)).page[0];
        // After flipx the new (0,0) holds old (7,0) = 70, kept through both saves.
        Assert.Equal(70, page.grey(0, 0, 0));
        // one line from each save: the test's own, then the two /write calls
        Assert.Equal(3, ((string)page.metadata["65000"]).Split(Environment.NewLine).Length);
    }

    [Fact]
    public async Task RemetaRewritesTheFileMetadata()
    {
        var path = await gradient("remeta.tif");
        // The description tag is rewritten in place and the pixel data stays intact, as (7,5)
        // still reads 570.
        Assert.True(s.Post("/remeta", new { path, metadata = new Dictionary<string, string> { ["270"] = "lane 3, 2 min exposure" } }).GetProperty("result").GetBoolean());
        var page = (await CALTADEX.ImageLib.TIFF.IO.read(path)).page[0];
        Assert.Equal("lane 3, 2 min exposure", page.metadata["270"]);
        Assert.Equal(570, page.grey(7, 5, 0));
    }

    [Fact]
    public async Task LoadRgbTiffGivesRedGreenAndBlueSlices()
    {
        // Red is 10 + x, green 20 + y and blue 30, so pixel (2,1) reads 12, 21 and 30.
        var path = await ServerFixture.WriteTiff(Path.Combine(s.dir, "rgb.tif"), 3, 2, 8, 3, (x, y, c) => c == 0 ? 10 + x : c == 1 ? 20 + y : 30);
        var slices = s.Load(path).GetProperty("slices");
        Assert.Equal(new[] { "redOnBlack", "greenOnBlack", "blueOnBlack" }, slices.EnumerateArray().Select(x => x.GetProperty("color").GetString()));
        Assert.Equal(new[] { 12, 21, 30 }, ints(s.Post("/intensity", new { slice = slices, x = 2, y = 1 })));
    }

    [Fact]
    public void LoadPngReadsItsColoursAndSavesAsTiffTwice()
    {
        var path = Path.Combine(s.dir, "two.png");
        using (var f = File.Create(path))
            CALTADEX.ImageLib.PNG.IO.writePNG(f, new byte[] { 100, 200, 50, 0, 0, 0 }, 2);
        var r = s.Load(path);
        Assert.Equal("STD/PNG", r.GetProperty("image").GetProperty("type").GetString());
        // luminance 0.30*100 + 0.59*200 + 0.11*50 = 153.5
        Assert.Equal(new[] { 153 }, ints(s.Post("/intensity", new { slice = r.GetProperty("slices"), x = 0, y = 0 })));
        // saved as path.tif twice: the first save backs the PNG up
        s.Post("/write", new { path });
        s.Post("/write", new { path });
        Assert.True(File.Exists(path + ".backup") && File.Exists(path + ".tif"));
    }

    [Fact]
    public async Task DsOpensEveryChannelAndWriteBacksThemUp()
    {
        var d = Directory.CreateDirectory(Path.Combine(s.dir, "ds")).FullName;
        await ServerFixture.WriteTiff(Path.Combine(d, "a.tif"), 2, 2, 8, 1, (x, y, c) => 10);
        await ServerFixture.WriteTiff(Path.Combine(d, "b.tif"), 2, 2, 8, 1, (x, y, c) => 20);
        var ds = Path.Combine(d, "scan.ds");
        // The data set lists two channel files, opened as red and green slices.
        File.WriteAllText(ds, "[DataSet]\nUNSEP_CHANNEL1=a.tif\nUNSEP_CHANNEL2=b.tif\n");
        var r = s.Load(ds);
        Assert.Equal(new[] { "redOnBlack", "greenOnBlack" }, r.GetProperty("slices").EnumerateArray().Select(x => x.GetProperty("color").GetString()));
        Assert.Equal(new[] { 10, 20 }, ints(s.Post("/intensity", new { slice = r.GetProperty("slices"), x = 1, y = 1 })));
        // Writing backs up each channel file, removes the .ds file and saves both channels as
        // pages of one TIFF next to it.
        s.Post("/write", new { path = ds });
        Assert.True(File.Exists(Path.Combine(d, "a.tif.backup")) && File.Exists(Path.Combine(d, "b.tif.backup")) && !File.Exists(ds));
        Assert.Equal(2, (await CALTADEX.ImageLib.TIFF.IO.read(ds + ".tif")).page.Length);
    }

    [Fact]
    public void FujiImgAndSetGivePsl()
    {
        var img = Path.Combine(s.dir, "plate.img");
        // The .inf lines give the values used in the PSL formula below; the .img holds two 16-bit
        // pixels.
        File.WriteAllLines(Path.ChangeExtension(img, ".inf"), new[] { "BAS_IMAGE_FILE", "plate", "20X40", "100", "100", "16", "2", "1", "4000", "5", "2026" });
        File.WriteAllBytes(img, new byte[] { 0, 0, 0xFF, 0xFF }); // big-endian 0, 65535
        var fuji = new { page = 0, intensity = "zero-background" };
        s.Load(img);
        // PSL = (100/100)^2 * (4000/4000) * 10^(5 * (QL/65535 - 0.5))
        var psl = s.Post("/intensity", new { slice = new[] { fuji }, x = 1, y = 0 })[0].GetDouble();
        // Pixel (1,0) is 65535, so the exponent is 5 * 0.5 and the PSL is 10^2.5.
        Assert.Equal(Math.Pow(10, 2.5), psl, 6);
        var set = Path.Combine(s.dir, "plates.set");
        // A .set listing the same plate twice loads as two pages.
        File.WriteAllLines(set, new[] { "plate.img", "plate.img" });
        Assert.Equal(2, s.Load(set).GetProperty("image").GetProperty("page").GetArrayLength());
    }
}
