using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using PdfSharp.Fonts;

namespace vc
{
    public partial class App : Application
    {
        /// <summary>
        /// Reads app.ver beside the executable, trimming spaces and line breaks.
        /// </summary>
        public static string version()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly != null && assembly.Location != null ? File.ReadAllText(Path.Combine(Path.GetDirectoryName(assembly.Location), "app.ver")).Trim('\x20', '\r', '\n') : "N/A";
        }

        private void onStartup(object sender, StartupEventArgs e)
        {
            // So we can use CodePages
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The PDF reports take their fonts from the Windows font folder.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;

            var w = new CALTADEX.GxP.Client.MainWindow();
            MainWindow = w;
            w.Show();
        }
    }
}
