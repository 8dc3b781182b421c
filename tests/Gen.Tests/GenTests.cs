using System.Drawing;
using CALTADEX.ImageCalibration;
using CALTADEX.ImageCalibration.Gen;
using CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData;
using CALTADEX.ImageJ;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xunit;
using GenAction = CALTADEX.ImageCalibration.Gen.GenAction;

public class GenTests
{
    static readonly CalibrationMap Wedge3 = new("W3", new[] { 0.0, 1.0, 2.0 }, "Optical density", "OD");
    static readonly CalibrationMap Wedge2 = new("W2", new[] { 5.0, 7.0 }, "Dose", "Gy");

    [Fact]
    public void GenReducerPlacesTheWedgeAndChangesTheCurveType()
    {
        var s = GenReducer.Reducer(GenState.InitialState(), new GenAction.AvailableWedges(new[] { Wedge3, Wedge2 }));
        s = GenReducer.Reducer(s, new GenAction.UseWedge(Wedge3));
        var pts = new[] { new Point(1, 2), new Point(3, 4), new Point(5, 6) };
        s = GenReducer.Reducer(s, new GenAction.WedgeApplication(pts));
        s = GenReducer.Reducer(s, new GenAction.CurveType(CurveType.Poly2));
        Assert.Equal(Wedge3, s.Calibration.Map);
        Assert.Equal(pts, s.Calibration.Application);
        Assert.Equal(CurveType.Poly2, s.Calibration.CurveType);
        Assert.Equal(new[] { Wedge3, Wedge2 }, s.AvailableWedges);

        // Another wedge, or another image, drops the placed points; a new wedge list resets the calibration.
        Assert.Empty(GenReducer.Reducer(s, new GenAction.UseWedge(Wedge2)).Calibration.Application);
        var img = GenReducer.Reducer(s, new GenAction.ImagePath("/x/a.tif"));
        Assert.Equal(("a.tif", 0, CurveType.Poly2), (img.ImageFile, img.Calibration.Application.Length, img.Calibration.CurveType));
        Assert.Equal(Calibration.Empty().Map, GenReducer.Reducer(s, new GenAction.AvailableWedges(new[] { Wedge2 })).Calibration.Map);
    }

    [Fact]
    public void WedgeDefinitionsReducerCreatesSelectsEditsAndDeletes()
    {
        var s = new State(new[] { Wedge3, Wedge2 }, -1, null);
        s = Reducer.Apply(s, new ActionNewWedge());
        Assert.Equal((3, 2, 0), (s.Wedges.Length, s.SelectedWedgeIndex, s.ActiveWedge!.Steps.Count));

        s = Reducer.Apply(s, new ActionSelectWedge(0));
        s.ActiveWedge!.Steps[2].StepValue = 9;
        Assert.Equal(2.0, s.Wedges[0].Steps[2]); // edits stay in the editable copy until applied
        s = Reducer.Apply(s, new ActionApplyEdits(0, s.ActiveWedge.ConcreteWedge));
        Assert.Equal(new[] { 0.0, 1.0, 9.0 }, s.Wedges[0].Steps);

        // Deleting a wedge before the selected one keeps the selection on the same wedge.
        s = Reducer.Apply(Reducer.Apply(s, new ActionSelectWedge(2)), new ActionDeleteWedge(0));
        Assert.Equal(new[] { "W2", "New Wedge" }, s.Wedges.Select(w => w.Name));
        Assert.Equal(1, s.SelectedWedgeIndex);
        s = Reducer.Apply(s, new ActionDeleteWedge(1));
        Assert.Equal((1, -1, true), (s.Wedges.Length, s.SelectedWedgeIndex, s.NotEditing));
        Assert.True(Reducer.Apply(Reducer.Apply(s, new ActionSelectWedge(0)), new ActionSelectWedge(-1)).NotEditing);
    }

    [Fact]
    public void RegistryReadsBackWhatWasWrittenLast()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            Assert.Equal(-1, StepWedgeRegistry.Read().DefaultWedge);
            StepWedgeRegistry.Write(new[] { Wedge3, Wedge2 }, 1);
            StepWedgeRegistry.Write(new[] { Wedge2 }, 0); // shorter than the first file
            var r = StepWedgeRegistry.Read();
            Assert.Equal(0, r.DefaultWedge);
            Assert.Equal(("W2", "Gy"), (r.StepWedges.Single().Name, r.StepWedges[0].UnitSymbol));
            Assert.Equal(new[] { 5.0, 7.0 }, r.StepWedges[0].Steps);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void GxPMetadataComesFromTheCfrArguments()
    {
        var args = new[] { "cal.tlcal", "--readonly", "--cfr-folder", "/work/p", "--cfr-project-name", "Gel 7", "--cfr-revision", "3",
            "--cfr-approved", "1", "--cfr-approveUser", "qa", "--cfr-analysisUser", "ann", "--cfr-analysisDate", "638000000000000000", "--cfr-approvalDate", "0" };
        var m = GxPMetadata.FromArgs(args);
        Assert.Equal(("Gel 7", 3, true, "qa", "ann", "p"), (m.ProjectName, m.Revision, m.Approved, m.ApproveUser, m.User, m.WorkingFolder.Name));
        Assert.Equal(new DateTime(638000000000000000), m.AnalysisDate);
        Assert.Null(m.ApprovalDate);
        Assert.Null(GxPMetadata.FromArgs(new[] { "cal.tlcal" }));
        Assert.Null(GxPMetadata.FromArgs(args.Where(a => a != "--cfr-revision" && a != "3").ToArray()));
    }

    [Fact]
    public void CurvePlotDrawsTheFittedCurveAndTheSamplesOnTheirAxes()
    {
        var cal = new Calibration(Wedge3, CurveType.StraitLine, new[] { new Point(0, 0), new Point(1, 0), new Point(2, 0) });
        double[] sampled = { 50, 150, 250 };
        var fit = new CurveFitter(sampled, Wedge3.Steps);
        fit.doFit((int)CurveType.StraitLine);

        var model = CurvePlot.Build(cal, fit, 255, sampled);

        var curve = model.Series.OfType<FunctionSeries>().Single().Points;
        Assert.Equal((101, 0.0), (curve.Count, curve[0].X));
        Assert.Equal(255, curve[^1].X, 6);
        Assert.All(curve, p => Assert.Equal((p.X - 50) / 100, p.Y, 6));
        var samples = model.Series.OfType<ScatterSeries>().Single().Points;
        Assert.Equal(new[] { (50.0, 0.0), (150.0, 1.0), (250.0, 2.0) }, samples.Select(p => (p.X, p.Y)));

        var x = (LinearAxis)model.Axes.Single(a => a.IsHorizontal());
        var y = (LinearAxis)model.Axes.Single(a => a.IsVertical());
        Assert.Equal(("Pixel Intensity", 255.0), (x.Title, x.AbsoluteMaximum));
        Assert.Equal(("Optical density (OD)", -1.0, 3.0), (y.Title, y.AbsoluteMinimum, y.AbsoluteMaximum));
    }
}
