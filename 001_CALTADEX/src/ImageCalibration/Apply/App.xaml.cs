/*
 * Startup handler that reads the optional --cfr-folder and --cfr-project command-line values,
 * builds an ApplyState with no images, and, when a folder is given, fills it with that folder's
 * TIFF and GEL files before opening the main window modally.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Windows;

using CALTADEX.ImageKit;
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
            // Stores the argument that follows --cmd under the key cmd; a flag that is absent or
            // last is skipped, and for a repeated flag only the first occurrence counts.
            void CmdArg(string cmd)
            {
                int index = Array.IndexOf(args, "--" + cmd);
                if (index > -1 && args.Length > index + 1)
                {
                    meta[cmd] = args[index + 1];
                }
            }
            CmdArg("cfr-folder");
            CmdArg("cfr-project");

            var state = new ApplyState(Array.Empty<ImageInfo>(), null, null, null);
            if (meta.TryGetValue("cfr-folder", out string? folder))
            {
                var files = Directory
                    .EnumerateFiles(folder)
                    .Where(f => f.ToLower().EndsWith(".tif") || f.ToLower().EndsWith(".tiff") || f.ToLower().EndsWith(".gel"))
                    .ToArray();
                state = state with { Images = ApplyReducer.Infos(files) };
            }
            var wnd = new ApplyMainWindow(state);
            Current.MainWindow = wnd;
            // ShowDialog blocks until the window closes.
            wnd.ShowDialog();
        }
    }
}
