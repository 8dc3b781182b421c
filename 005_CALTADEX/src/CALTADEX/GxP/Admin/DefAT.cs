using System;
using System.IO;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// The admin program's remembered settings: the last secure folder it connected to, kept for every
    /// user of the machine.
    /// </summary>
    public static class DefAT {
        static readonly string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuanoRel", "GxP", "Admin", "securefolder.cfg");

        /// <summary>Null until a secure folder has been connected once.</summary>
        public static string? secureFolder {
            get => File.Exists(file) ? File.ReadAllText(file).Trim() : null;
            set {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, value ?? "");
            }
        }
    }
}
