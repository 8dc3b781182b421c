using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using CALTADEX.ImageJ;
using CALTADEX.ImageKit;
using CALTADEX.StateKit;
using CALTADEX.UIKit;

namespace CALTADEX.ImageCalibration.Gen;

/// <summary>
/// The calibration editor: shows the image with the wedge's step points on it, lets the user pick
/// a wedge and a curve type, place one point per step by clicking, and shows the fitted curve.
/// Save writes the calibration as JSON into the image file, unless the state is read-only.
/// </summary>
public partial class GenMainWindow : Window
{
    readonly Store<GenState, object> store;
    readonly WedgeApplicationRenderer renderer = new();
    ImageMemory? image;
    BitmapSource? rendered;

    public GenMainWindow(GenState initialState)
    {
        // The wedge list comes from the registry; the calibration read from the file is kept. With
        // no calibration in the file, the registry's default wedge is taken.
        var registry = StepWedgeRegistry.Read();
        var state = initialState with { AvailableWedges = registry.StepWedges ?? Array.Empty<CalibrationMap>() };
        if (state.Calibration.Map.Steps.Length == 0 && registry.DefaultWedge >= 0 && registry.DefaultWedge < state.AvailableWedges.Length)
            state = GenReducer.Reducer(state, new GenAction.UseWedge(state.AvailableWedges[registry.DefaultWedge]));
        store = new(state, GenReducer.Reducer, UpdateWithState);
        InitializeComponent();
        CurveChoice.ItemsSource = Enum.GetValues<CurveType>();
        LoadImage(state.ImagePath);
        UpdateWithState(state);
    }

    void UpdateWithState(GenState newState)
    {
        DataContext = newState;
        DrawImage();
        DrawChart();
    }

    void LoadImage(string? path)
    {
        image = path is null ? null : ImageIO.read(path);
        // Drawn as the report draws it: a white-is-zero image shows zero as white.
        rendered = image is null ? null : ImageMemoryRenderer.bitmapSource(new[] { new imageComponent_t {
            imageMemory = image,
            range = HistogramAnalysis.autoLevels(image),
            colorSpectrum = image.BlackOnWhitePhotometricInterp ? colorSpectrum_t.whiteZero : colorSpectrum_t.blackZero
        } });
    }

    void DrawImage()
    {
        var s = store.State;
        int w = (int)ImageHost.ActualWidth, h = (int)ImageHost.ActualHeight;
        renderer.Draw(rendered, w, h, s.Calibration.Map, s.Calibration.Application, true);
        if (w < 1 || h < 1)
            return;
        // Rendered at the host's size, so the renderer's ToImage maps positions in the host.
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(renderer.Image);
        ImageView.Source = bitmap;
    }

    /// <summary>
    /// The chart needs a sampled point for every step: the pixel value under each placed point.
    /// </summary>
    void DrawChart()
    {
        var cal = store.State.Calibration;
        ChartView.Source = null;
        if (image is null || cal.Map.Steps.Length == 0 || cal.Application.Length != cal.Map.Steps.Length)
            return;
        var sampled = cal.Application.Select(p => image.GetPixelValueS(p)).ToArray();
        CurveFitter? fit = new(sampled, cal.Map.Steps);
        try { fit.doFit((int)cal.CurveType); }
        catch (Exception) { fit = null; }
        var model = CurvePlot.Build(cal, fit, image.MaximumPossiblePixelValue, sampled);
        using var png = new MemoryStream();
        new OxyPlot.SkiaSharp.PngExporter { Width = 400, Height = 300 }.Export(model, png);
        png.Position = 0;
        ChartView.Source = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    void OnImageHostSizeChanged(object sender, SizeChangedEventArgs e) => DrawImage();

    void OnOpenImage(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog
        {
            Title = "Open Image",
            Filter = "Images|*.tif;*.tiff;*.gel;*.tlcal|All Files|*.*",
            RestoreDirectory = true
        };
        if (ofd.ShowDialog(this) != true)
            return;
        try
        {
            LoadImage(ofd.FileName);
            store.Dispatch(new GenAction.ImagePath(ofd.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Open Image", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void OnUseWedge(object sender, RoutedEventArgs e)
    {
        if (WedgeChoice.SelectedItem is CalibrationMap wedge && wedge != store.State.Calibration.Map)
        {
            store.Dispatch(new GenAction.UseWedge(wedge));
            StepWedgeRegistry.Write(store.State.AvailableWedges, WedgeChoice.SelectedIndex);
        }
    }

    void OnEditWedges(object sender, RoutedEventArgs e)
    {
        var dlg = new StepWedgeDefinitions(store.State.AvailableWedges) { Owner = this };
        dlg.ShowDialog();
        // The dialog's list is a new array only when something was edited; a new list resets the
        // calibration (GenReducer).
        if (dlg.Wedges != store.State.AvailableWedges)
        {
            var def = StepWedgeRegistry.Read().DefaultWedge;
            StepWedgeRegistry.Write(dlg.Wedges, def < dlg.Wedges.Length ? def : -1);
            store.Dispatch(new GenAction.AvailableWedges(dlg.Wedges));
        }
    }

    void OnCurveType(object sender, RoutedEventArgs e)
    {
        if (CurveChoice.SelectedItem is CurveType curve && curve != store.State.Calibration.CurveType)
            store.Dispatch(new GenAction.CurveType(curve));
    }

    void OnSidebar(object sender, RoutedEventArgs e)
    {
        store.Dispatch(new GenAction.Sidebar(store.State.Sidebar == "chart" ? "" : "chart"));
    }

    /// <summary>
    /// Each click places the next step's point; a click after the last step starts again with the
    /// first.
    /// </summary>
    void OnPlaceStep(object sender, MouseButtonEventArgs e)
    {
        var s = store.State;
        if (s.ReadOnly || rendered is null || s.Calibration.Map.Steps.Length == 0)
            return;
        var pos = e.GetPosition(ImageHost);
        var p = renderer.ToImage(pos.X, pos.Y);
        if (p.X < 0 || p.Y < 0 || p.X >= rendered.PixelWidth || p.Y >= rendered.PixelHeight)
            return;
        var placed = s.Calibration.Application.Length < s.Calibration.Map.Steps.Length ? s.Calibration.Application : Array.Empty<System.Drawing.Point>();
        store.Dispatch(new GenAction.WedgeApplication(placed.Append(p).ToArray()));
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        var s = store.State;
        if (image is null || s.ImagePath is null)
        {
            MessageBox.Show("Open an image first.", "Save Calibration", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            image.JSONElement = s.Calibration.ToJSON();
            ImageIO.write(image, s.ImagePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Calibration", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
