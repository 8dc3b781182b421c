/*
 * Turns the startup arguments into image paths and shows them in a modal inspector window. Any
 * failure, including having no arguments, shows an error box and exits with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace ImageInspector;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Paths are lowercased before this comparison, so entries must be lowercase and include the
    /// dot.
    /// </summary>
    private static readonly string[] imageExtensions = new[] { ".jpg", ".png", ".gel", ".tif", ".tiff" };

    private void onStartup(object sender, StartupEventArgs e)
    {
        try
        {
            string[] files;
            if (e.Args.Length == 0)
            {
                throw new NotSupportedException("No Images Provided");
            }
            else if (e.Args.Length > 1)
            {
                files = e.Args;
            }
            else if (Directory.Exists(e.Args[0]))
            {
                // A single directory argument expands to its top-level files with a listed
                // extension; subfolders are not searched.
                files = Directory.EnumerateFiles(e.Args[0])
                    .Where(f => imageExtensions.Contains(Path.GetExtension(f.ToLower())))
                    .ToArray();
            }
            else
            {
                // A single argument that is not a directory is passed on as a one-file list.
                files = e.Args;
            }
            new InspectorWindow(files).ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Image Inspector", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }
    }
}
