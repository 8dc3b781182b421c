using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Windows;

using CALTADEX.ImageKit;
using CALTADEX.ImageCalibration.UI;
using CALTADEX.ImageCalibration.Apply.ApplyAction;

namespace CALTADEX.ImageCalibration.Apply
{
    public partial class App
    {
        /// <summary>
        /// Initial app startup
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Dictionary<string, string> meta = new();
            string[] args = Environment.GetCommandLineArgs();
            void CmdArg(string cmd)
            {
                int m = Array.IndexOf(args, "--" + cmd);
                // A flag counts only when a value follows it, so a trailing "--cfr-folder" is
                // ignored. If a flag repeats, IndexOf makes the first one win.
                if (m > -1 && args.Length > m + 1)
                {
                    meta[cmd] = args[m + 1];
                }
            }
            CmdArg("cfr-folder");
            CmdArg("cfr-project");

            // Starts with no images and no master calibration, so CanCalibrate stays false until
            // the user picks a master.
            var state = new ApplyState(Array.Empty<ImageInfo>(), null, null, null);
            if (meta.TryGetValue("cfr-folder", out string? folder))
            {
                // Only files directly in the folder are listed. Lower-casing makes the extension
                // match case-insensitive, so "A.TIF" is included.
                var files = Directory
                    .EnumerateFiles(folder)
                    .Where(f => f.ToLower().EndsWith(".tif") || f.ToLower().EndsWith(".tiff") || f.ToLower().EndsWith(".gel"))
                    .ToArray();
                state = state with { Image = ApplyReducer.Infos(files) };
            }
            var wnd = new ApplyMainWindow(state);
            Current.MainWindow = wnd;
            // ShowDialog blocks until the main window closes.
            wnd.ShowDialog();
        }
    }

    public record ImageInfo(
        string File, 
        ImageMemory ImageMemory,
        Calibration? Calibration,   // null indicates calibration failed
        bool Selected,
        string Error
    )
    {
        /// <summary>
        /// Just the filename part of the path.
        /// </summary>
        public string Name => Path.GetFileName(File);

        /// <summary>
        /// True if Calibration was properly initialized
        /// </summary>
        public bool Calibrated => Calibration != null;
    }

    public record ApplyState(
        // Image files and results
        ImageInfo[] Image,
        // The master calibration being applied
        Calibration? MasterCalibration, 
        // The master calibration file we used
        string? MasterCalibrationFile,
        ImageMemory? MasterCalibrationImage
    )
    {
        /// <summary> True if we can apply the calibration </summary>
        public bool CanCalibrate => MasterCalibration != null && Image.Any(x => x.Selected);
    }

    namespace ApplyAction
    {
        public record AddImages(string[] Files);

        public record MasterCalibration(
            string FileName, 
            ImageMemory Mem,
            Calibration Cal
        );
    }
}
