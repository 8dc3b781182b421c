/*
 * Tests the colony routes of RealServer, called in process rather than over HTTP, on a synthetic
 * 80x60 8-bit image with background 10 and colonies at 200. Expected areas come from the same
 * shape predicates that draw the image, counted pixel by pixel, so image and expectations can't
 * drift apart. Route answers are serialised to JSON and read back, as a client would read them,
 * and chords taken from one answer feed the next route.
 */
using System.Text.Json;
using CALTADEX.ImageServer;
using CALTADEX.JSONBody;
using Xunit;

namespace ImageServer.Tests;

/// <summary>
/// The colony routes of RealServer on a synthetic 8-bit TIFF: background 10, colonies 200.
/// </summary>
public class ColonyTests
{
	/// <summary>
	/// Count walks every pixel index i as (i % W, i / W), so Count(Square) is 11 * 11 = 121.
	/// </summary>
	const int W = 80, H = 60;

	// an 11x11 square at (10,10), a disc of radius 6 at (50,20), a 2x2 dot at (40,50) and two
	// touching discs of radius 5 at (20,45) and (29,45)
	static bool Square(int x, int y) => x >= 10 && x <= 20 && y >= 10 && y <= 20;
	/// <summary>
	/// 36 is 6 squared; the twin discs have centres 9 apart and radius 5, so they overlap in
	/// columns 24 and 25 on row 45.
	/// </summary>
	static bool Disc(int x, int y) => (x - 50) * (x - 50) + (y - 20) * (y - 20) <= 36;
	/// <summary>
	/// The dot has 4 pixels, below the minArea of 5 set in Params.
	/// </summary>
	static bool Dot(int x, int y) => x >= 40 && x < 42 && y >= 50 && y < 52;
	static bool Twins(int x, int y) => (x - 20) * (x - 20) + (y - 45) * (y - 45) <= 25 || (x - 29) * (x - 29) + (y - 45) * (y - 45) <= 25;
	static int Count(Func<int, int, bool> f) => Enumerable.Range(0, W * H).Count(i => f(i % W, i / W));

	static async Task<RealServer> Load()
	{
		string path = await ServerFixture.WriteTiff(Path.Combine(Path.GetTempPath(), $"colonies-{Guid.NewGuid():N}.tif"), W, H, 8, 1,
			(x, y, c) => Square(x, y) || Disc(x, y) || Dot(x, y) || Twins(x, y) ? 200 : 10);
		var srv = new RealServer();
		await srv.load(path);
		File.Delete(path);
		return srv;
	}

	/// <summary>
	/// A zero-sized area of interest leaves the whole image searched; aoiW 30 gives a 30x40 area,
	/// which holds the square alone.
	/// </summary>
	static DetectColonyParamsBody Params(int splitLevel = 0, int aoiW = 0) =>
		new() { areaOfInterest = new CALTADEX.f.recti(0, 0, aoiW, aoiW > 0 ? 40 : 0), sensitivity = 50, minArea = 5, backgroundFactor = 100, splitLevel = splitLevel };

	/// <summary>
	/// Every detection uses the zero-background intensity of page 0 and background method 1 with a
	/// margin of 2 pixels.
	/// </summary>
	static DetectColonyBody Detect(DetectColonyParamsBody p) =>
		new() { slice = new() { page = 0, intensity = "zero-background" }, detectParams = p, backgroundSubtract = new() { backgroundMethod = 1, nonSpotMargin = 2 } };

	// the routes' answers as the client reads them
	static JsonElement[] Json(IEnumerable<object> spots) => JsonDocument.Parse(JsonSerializer.Serialize(spots)).RootElement.EnumerateArray().ToArray();

	/// <summary>
	/// The JSON field "width" maps onto the chord's w.
	/// </summary>
	static SpotChord[] Chords(JsonElement spot) =>
		spot.GetProperty("chords").EnumerateArray().Select(c => new SpotChord { x = c.GetProperty("x").GetInt32(), y = c.GetProperty("y").GetInt32(), w = c.GetProperty("width").GetInt32() }).ToArray();

	[Fact]
	public async Task DetectedColoniesMeasureWithTheirAreaCentreAndBackground()
	{
		var srv = await Load();
		var spots = Json(srv.detectColonies(Detect(Params())));
		// the dot is below minArea; the twins touch and stay one colony without splitting
		Assert.Equal(3, spots.Length);
		// The first spot is reported at the square's top-left corner, (10,10).
		Assert.Equal((10, 10), (spots[0].GetProperty("x").GetInt32(), spots[0].GetProperty("y").GetInt32()));

		var body = Detect(Params());
		// The detected spots are measured with the same slice, detection and background settings.
		var m = srv.measureColonies(new MeasureColonyBody { slice = body.slice, detectParams = body.detectParams, backgroundSubtract = body.backgroundSubtract, spots = spots.Select(Chords).ToArray() }).ToArray();
		// Background is 10 everywhere, so the disc's volume is (200 - 10) times its area; the pair
		// of twins scores lower circularity than the lone disc.
		Assert.Equal(new[] { 121, Count(Disc), Count(Twins) }, m.Select(s => s.area));
		Assert.Equal((15, 15), (m[0].x, m[0].y));
		Assert.Equal((50, 20), (m[1].x, m[1].y));
		Assert.All(m, s => Assert.Equal(10, s.backgroundLevel));
		Assert.Equal(200, m[1].mean);
		Assert.Equal(190.0 * Count(Disc), m[1].volume);
		Assert.True(m[1].circularity > m[2].circularity);
	}

	[Fact]
	public async Task DetectionKeepsToTheAreaOfInterestAndSplitsTouchingColonies()
	{
		var srv = await Load();
		Assert.Single(Json(srv.detectColonies(Detect(Params(aoiW: 30)))));
		// Split level 4 turns the twins into two spots, each under half their combined area plus
		// one pixel.
		var split = Json(srv.detectColonies(Detect(Params(splitLevel: 4))));
		Assert.Equal(4, split.Length);
		Assert.True(split.Skip(2).All(s => Chords(s).Sum(c => c.w) < Count(Twins) / 2 + 1));
	}

	[Fact]
	public async Task ProcessReturnsTheOutlineOfTheDrawnChords()
	{
		var srv = await Load();
		// The two stacked 3-pixel chords make one spot and the lone pixel at (5,5) another; the
		// single pixel has an empty inner outline.
		var spots = Json(srv.processColonies(new ProcessColonyBody { chords = new[] { new SpotChord { x = 0, y = 0, w = 3 }, new SpotChord { x = 0, y = 1, w = 3 }, new SpotChord { x = 5, y = 5, w = 1 } }, detectParams = Params(), backgroundSubtract = new() }));
		Assert.Equal(2, spots.Length);
		Assert.Equal("600244", spots[0].GetProperty("inner").GetString());
		Assert.Equal("", spots[1].GetProperty("inner").GetString());
	}

	[Fact]
	public async Task SplitLineCutsOneColonyInTwo()
	{
		var srv = await Load();
		// A 20x10 block at x 10..29, y 10..19, 200 pixels; cut along (15,5)-(25,25) the parts hold
		// 100 and 90, so 10 pixels fall in neither.
		var rect = Enumerable.Range(10, 10).Select(y => new SpotChord { x = 10, y = y, w = 20 }).ToArray();
		var spots = Json(srv.splitColonies(new SplitColonyBody { chords = rect, detectParams = Params(), backgroundSubtract = new(), splitA = new(15, 5), splitB = new(25, 25) }));
		Assert.Equal(new[] { 100, 90 }, spots.Select(s => Chords(s).Sum(c => c.w)));
	}

	[Fact]
	public async Task SensitivityGuessPutsTheThresholdBetweenBackgroundAndColonies()
	{
		var srv = await Load();
		// The guessed threshold must lie strictly between background 10 and colony 200, and the
		// sensitivity strictly between 0 and 100.
		var guess = srv.estimateColonyCountingSensitivity("zero-background", 0, CALTADEX.ColonyCounting.CSpotDetectParams.fromJSON(Params()));
		Assert.InRange(guess.threshold, 11, 199);
		Assert.InRange(guess.sensitivity, 1, 99);
	}
}
