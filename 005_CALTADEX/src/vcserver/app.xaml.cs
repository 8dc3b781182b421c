/*
 * Starts the admin app: registers code-page encodings, shows the main window modally, and supplies
 * its name and file-based version.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using CALTADEX.GxP;

namespace vcserver
{
    public partial class App : Application
    {
        public static readonly string name = $"{OEM.SuiteName} Admin";

        public static string version()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Reads app.ver beside the assembly, trimmed of spaces and line breaks; "N/A" only
            // when the assembly or its location is null.
            return assembly != null && assembly.Location != null ? File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "app.ver")).Trim('\x20', '\r', '\n') : "N/A";
        }

        private void onStartup(object sender, StartupEventArgs e)
        {
            // So we can use CodePages
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Set up the main window
            CALTADEX.GxP.Admin.MainWindow w = new(CALTADEX.GxP.Admin.DefAT.secureFolder);

            // Start main main window
            MainWindow = w;

            // Blocks until the window closes.
            w.ShowDialog();
        }
    }
}
