using CALTADEX.IO;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// The admin program's remembered settings: the last secure folder it connected to, kept for every
    /// user of the machine.
    /// </summary>
    public static class DefAT {
        static readonly Def def = new(FileLocation.sharedFolder("QuanoRel", "GxP", "Admin").touch("vcserver.cfg"));

        /// <summary>Null until a secure folder has been connected once.</summary>
        public static string? secureFolder {
            get => def.get("secureFolder");
            set => def.set("secureFolder", value);
        }
    }
}
