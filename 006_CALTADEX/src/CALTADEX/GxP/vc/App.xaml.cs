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
            GlobalFontSettings.FallbackFontResolver = new ArialFallback();

            var w = new CALTADEX.GxP.Client.MainWindow();
            MainWindow = w;
            w.Show();
        }

        /// <summary>
        /// PDFsharp asks this resolver last, for a family its Windows fonts do not name (the reports'
        /// "Arial Unicode MS"), and it draws that family with the Windows font folder's Arial.
        /// </summary>
        class ArialFallback : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) => new(bold ? "arialbd" : "arial");
            public byte[] GetFont(string face) => File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), face + ".ttf"));
        }
    }
}
