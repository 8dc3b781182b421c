using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using CALTADEX.ImageKit;

namespace CALTADEX.ImageCalibration.Gen
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : System.Windows.Application
  {
    private void OnStartup(object sender, StartupEventArgs e)
    {
      // Load an image.  If there is a calibration in it, take it.
      // Look if there is ab argument to the executable.  If so, take it as an image path and try to read calibration from it.
      // If reading succeeds, and argument '--report' is also supplied, then generate a report also.

      System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
      // The report's fonts come from Windows (PDFsharp 6 has no font resolver of its own).
      PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
      GenState state = GenState.InitialState();

      // Read the args (comes as the executable name followed by inputs arguments)
      string[] cmdArgs = Environment.GetCommandLineArgs();
      string imageExe = Assembly.GetExecutingAssembly().Location;
      // The path of this assembly splits the runtime's own entries from the inputs; if it is not
      // found, every entry is kept as an input.
      int pos = Array.IndexOf(cmdArgs, imageExe);
      var args = pos < 0 ? cmdArgs : cmdArgs.Skip(pos + 1).ToArray();
      // Try to get calibration from the first argument when present
      ImageMemory? image = null;
      if (args.Length > 0 && File.Exists(args[0])) 
      {
        try 
        {
          image = ImageIO.read(args[0]);
          // The path is kept even when the calibration below fails to parse, so report and export
          // still run on this file.
          state = state with { ImagePath = args[0] };
          if (image.JSONElement != null)
            state = state with { Calibration = Calibration.FromJSON(image.JSONElement) };
        }
        catch (Exception ex)
        {
          MessageBox.Show("Failed to read calibration file " + args[0] + "\n" + ex.Message, "Load Calibration", MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
      // Do not allow Cal Tag to be written when --readonly was specified
      if (args.Count(x => x.ToLower() == "--readonly") > 0)
      {
        state = state with { ReadOnly = true };
      }

      state = state with { GxPMetadata = GxPMetadata.FromArgs(args) };
   
      // Without a readable image, the report and export flags are ignored and the editing window
      // opens.
      if (state.ImagePath?.Length > 0)
      {
        // Unlike --readonly, these flags match only as written in lower case; --report wins when
        // both are given.
        if (Array.IndexOf(args, "--report") > -1)
        {
          // Just report it and terminate the application
          if (state.GxPMetadata == null)
          {
            MessageBox.Show("Incorrect data supplied for report", "Calibration Report", MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown does not end this handler, so the return keeps the main window from
            // opening.
            Current.Shutdown(0);
            return;
          }
          // Path defaults to the project name and revision together
          var defaultFileName = $"{state.GxPMetadata.ProjectName}-{state.GxPMetadata.Revision}";
          var dlg = new Microsoft.Win32.SaveFileDialog()
          {
            Title = "Save Calibration Report",
            Filter = "PDF Files|*.pdf",
            FileName = defaultFileName
          };
          if (dlg.ShowDialog() == true)
          {
            var path = dlg.FileName;
            // image is not null here, because ImagePath is only assigned after the read succeeded.
            CalibrationReport.Build(state.Calibration, image, state.GxPMetadata).Save(path);
          }
          Current.Shutdown(0);
          return;
        }
        else if (Array.IndexOf(args, "--export") > -1)
        {
          // Just convert the image with Cal Tag to the .cal file and terminate the application
          var dlg = new Microsoft.Win32.SaveFileDialog()
          {
            Title = "Export Calibration File",
            Filter = "Calibration Files|*.tlcal",
            OverwritePrompt = true
          };
          if (dlg.ShowDialog() == true)
          {
            // Simple copy of the calibration file to the specified path
            File.Copy(args[0], dlg.FileName, true);
          }
          Current.Shutdown(0);
          return;
        }
      }

      // Otherwise go through the UI to adjust the calib file
      var mainWindow = new GenMainWindow(state);
      Current.MainWindow = mainWindow;
      mainWindow.ShowDialog();
    }
  }
}
