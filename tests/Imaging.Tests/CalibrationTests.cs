/*
 * Checks the calibration code. Every CurveType is fitted to points sampled from a known curve of
 * that kind. A straight-line calibration over a four-step wedge is turned into a lookup table, and
 * a Calibration must survive a JSON round trip. ApplyReducer is then driven through selecting
 * images, setting a master calibration, recording a calibrated file and recording an error. The
 * wedge image and cal are shared by these tests.
 */
using System.Drawing;
using CALTADEX.ImageCalibration;
using CALTADEX.ImageCalibration.Apply;
using CALTADEX.ImageJ;
using CALTADEX.ImageKit;
using Xunit;
using Act = CALTADEX.ImageCalibration.Apply.ApplyAction;

public class CalibrationTests
{
    /// <summary>
    /// One generating function per curve kind; the first assertion below checks that every
    /// CurveType has an entry.
    /// </summary>
    static readonly Dictionary<CurveType, Func<double, double>> curves = new()
    {
        [CurveType.StraitLine] = x => 0.5 + 0.01 * x,
        [CurveType.Poly2] = x => 1 + 0.02 * x + 0.0001 * x * x,
        [CurveType.Exponential] = x => 0.2 * Math.Exp(0.01 * x),
        [CurveType.Power] = x => 0.05 * Math.Pow(x, 0.8),
        [CurveType.Log] = x => 1 + 0.5 * Math.Log(x),
        [CurveType.Rodbard] = x => 3 + (0.1 - 3) / (1 + Math.Pow(x / 120, 2)),
        [CurveType.GammaVariate] = x => 1e-3 * Math.Pow(x, 2) * Math.Exp(-0.02 * x),
        [CurveType.Log2] = x => 0.4 * Math.Log(x),
        [CurveType.Rodbard2] = x => 1 + (3 - 1) / (1 + Math.Pow(x / 100, 2)),
        [CurveType.ExpWithOffset] = x => 0.5 * (Math.Exp(0.01 * x) - 1),
        [CurveType.Gaussian] = x => 2 * Math.Exp(-(x - 130) * (x - 130) / (2 * 40.0 * 40)) + 0.3,
        [CurveType.ExpRecovery] = x => 3 * (1 - Math.Exp(-0.015 * x)),
    };

    [Fact]
    public void EachCurveKindFitsPointsTakenFromIt()
    {
        Assert.Equal(Enum.GetValues<CurveType>().Length, curves.Count);
        // Thirteen samples from 10 to 250 in steps of 20; starting above 0 keeps Log, Log2 and
        // Power defined.
        var xs = Enumerable.Range(0, 13).Select(i => 10.0 + 20 * i).ToArray();
        foreach (var (kind, curve) in curves)
        {
            var fitter = new CurveFitter(xs, xs.Select(curve).ToArray());
            fitter.doFit((int)kind);
            Assert.True(fitter.getRSquared() > 0.99999, $"{kind}: R² {fitter.getRSquared()}");
            // x = 137 is not a sample point, so this checks the fitted curve between samples, with
            // the tolerance made relative once the curve value exceeds 1.
            Assert.True(Math.Abs(fitter.f(137) - curve(137)) < 1e-3 * Math.Max(1, Math.Abs(curve(137))), $"{kind}: {fitter.f(137)} vs {curve(137)}");
        }

        // Worked R²: the least-squares line is 0.04 + 0.99 x, its residuals -0.04, 0.17, -0.22 and
        // 0.09 square to 0.087, and the squared spread about the mean 1.525 is 4.9875.
        var rough = new CurveFitter([0, 1, 2, 3], [0, 1.2, 1.8, 3.1]);
        rough.doFit((int)CurveType.StraitLine);
        Assert.Equal(1 - 0.087 / 4.9875, rough.getRSquared(), 9);
    }

    static ImageMemory Wedge()
    {
        var mem = new ImageMemory(4, 1, ImageMemoryDepth.EightBit);
        // The columns hold 20, 60, 100 and 140.
        for (int x = 0; x < 4; x++) mem.SetPixelValueUnchecked((ushort)(20 + 40 * x), x, 0);
        return mem;
    }

    /// <summary>
    /// Each point is a wedge column, so pixel values 20, 60, 100, 140 pair with steps 0.2, 0.6,
    /// 1.0, 1.4, which is the line y = 0.01 x.
    /// </summary>
    static readonly Calibration cal = new(new CalibrationMap("W", [0.2, 0.6, 1.0, 1.4], "Density", "D"),
        CurveType.StraitLine, [new Point(0, 0), new Point(1, 0), new Point(2, 0), new Point(3, 0)]);

    [Fact]
    public void CurveApplicationTurnsPixelValuesIntoWedgeUnits()
    {
        var app = CurveApplication.Apply(cal.CurveType, cal.Map, cal.Application, Wedge());
        // There is one LUT entry per possible 8-bit value. 200 lies beyond the brightest step and
        // extrapolates to 2.0, and 0 maps to 0.
        Assert.Equal(256, app.LUT.Length);
        Assert.Equal(2.0, app.LUT[200], 9);
        Assert.Equal(0.0, app.LUT[0], 9);
        // A 16-bit image gets a 65536-entry table.
        Assert.Equal(65536, CurveApplication.Apply(cal.CurveType, cal.Map, cal.Application,
            new ImageMemory(4, 1, ImageMemoryDepth.SixteenBit)).LUT.Length);
    }

    [Fact]
    public void CalibrationSurvivesJson()
    {
        var back = Calibration.FromJSON(cal.ToJSON())!;
        Assert.Equal((cal.Map.Name, cal.Map.UnitName, cal.Map.UnitSymbol, cal.CurveType), (back.Map.Name, back.Map.UnitName, back.Map.UnitSymbol, back.CurveType));
        Assert.Equal(cal.Map.Steps, back.Map.Steps);
        Assert.Equal(cal.Application, back.Application);
        // A null input gives null instead of throwing.
        Assert.Null(Calibration.FromJSON(null!));
    }

    [Fact]
    public void ApplyReducerSelectsAndRecordsTheAppliedCalibration()
    {
        var master = TiffFiles.Temp("m.tlcal");
        var wedge = Wedge();
        wedge.JSONElement = cal.ToJSON();
        ImageIO.write(wedge, master);
        var plain = Path.Combine(Path.GetDirectoryName(master)!, "p.tif");
        ImageIO.write(Wedge(), plain);

        var s = new ApplyState(ApplyReducer.Infos([master, plain]), null, null, null);
        // The file carrying calibration JSON reports Calibrated and starts unselected; the plain
        // file starts selected.
        Assert.Equal((true, false), (s.Images[0].Calibrated, s.Images[0].Selected));
        Assert.Equal((false, true, "p.tif"), (s.Images[1].Calibrated, s.Images[1].Selected, s.Images[1].Name));
        // No master calibration has been set yet, so nothing can be calibrated.
        Assert.False(s.CanCalibrate);

        var mem = ImageIO.read(master);
        s = ApplyReducer.Reducer(s, new Act.MasterCalibration(master, mem, Calibration.FromJSON(mem.JSONElement!)!));
        Assert.True(s.CanCalibrate);
        // Deselecting the only selected image disables calibration again.
        s = ApplyReducer.Reducer(s, new Act.Select(1, false));
        Assert.False(s.CanCalibrate);
        s = ApplyReducer.Reducer(s, new Act.Select(1, true));
        // Index -1 with false leaves image 1 selected, as the next assertion checks.
        s = ApplyReducer.Reducer(s, new Act.Select(-1, false));
        Assert.True(s.Images[1].Selected);

        // What ApplyMainWindow.OnApplyCalibration does for each selected image.
        var fit = CurveApplication.Apply(s.MasterCalibration!.CurveType, s.MasterCalibration.Map, s.MasterCalibration.Application, s.MasterCalibrationImage!);
        var image = s.Images[1];
        // The image's calibration reads straight from the fitted LUT. The master's JSON is stored
        // with it, so a reread reports the file as calibrated.
        image.ImageMemory.Calibration = new CalibrationTable(256, x => fit.LUT[x]);
        image.ImageMemory.JSONElement = s.MasterCalibration.ToJSON();
        ImageIO.write(image.ImageMemory, image.File);
        // SetCalibrated marks the image calibrated, deselects it and leaves Error null.
        s = ApplyReducer.Reducer(s, new Act.SetCalibrated(1, s.MasterCalibration));
        Assert.Equal((true, false, null), (s.Images[1].Calibrated, s.Images[1].Selected, s.Images[1].Error));
        var reread = ApplyReducer.Infos([plain])[0];
        Assert.True(reread.Calibrated);
        // Pixel value 100 maps to 0.01 x 100 = 1.0 through the stored table.
        Assert.Equal(1.0, reread.ImageMemory.Calibration[100], 3);

        s = ApplyReducer.Reducer(s, new Act.SetError(1, "Bit depth does not match"));
        // SetError clears Calibrated and keeps the message.
        Assert.Equal((false, "Bit depth does not match"), (s.Images[1].Calibrated, s.Images[1].Error));
        // An action the reducer does not know returns the same state instance.
        Assert.Same(s, ApplyReducer.Reducer(s, "unknown"));
    }
}
