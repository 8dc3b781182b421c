/*
 * Lists image files and renders the one selected: each selection reads the file with ImageIO,
 * takes its display range from HistogramAnalysis.autoLevels and shows the bitmap, with the size
 * and depth, or the load error, in the status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.ImageKit;
using CALTADEX.UIKit;

namespace ImageInspector;

/// <summary>
/// Lists the given image files and shows the selected one.
/// </summary>
public partial class InspectorWindow : Window
{
    public InspectorWindow(string[] files)
    {
        InitializeComponent();
        FileList.ItemsSource = files;
        if (files.Length > 0)
            FileList.SelectedIndex = 0;
    }

    void OnSelectFile(object sender, SelectionChangedEventArgs e)
    {
        // Cleared first so that a file that fails to load does not leave the previous image on
        // show beside its error.
        ImageView.Source = null;
        if (FileList.SelectedItem is not string file)
            return;
        try
        {
            var image = ImageIO.read(file);
            // A white-is-zero image shows zero as white.
            ImageView.Source = ImageMemoryRenderer.bitmapSource(new[] { new imageComponent_t {
                imageMemory = image,
                range = HistogramAnalysis.autoLevels(image),
                colorSpectrum = image.BlackOnWhitePhotometricInterp ? colorSpectrum_t.whiteZero : colorSpectrum_t.blackZero
            } });
            Status.Text = $"{file}: {image.Width} x {image.Height}, {image.Depth}";
        }
        catch (Exception ex)
        {
            Status.Text = $"{file}: {ex.Message}";
        }
    }
}
