using System;
using System.IO;
namespace CALTADEX.IO;

public static class FileLocation
{
    /// <summary>
    /// A folder shared by every user of this machine (the common application data folder),
    /// created if absent; e.g. sharedFolder("QuanoRel", "GxP", "Client").
    /// </summary>
    public static DirectoryInfo sharedFolder(params string[] parts) =>
        Directory.CreateDirectory(Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), .. parts]));

    /// <summary>
    /// The path of the file name in folder, created empty if it does not exist yet.
    /// </summary>
    public static string touch(this DirectoryInfo folder, string name)
    {
        var p = Path.Combine(folder.FullName, name);
        if (!File.Exists(p)) File.WriteAllBytes(p, []);
        return p;
    }
}
