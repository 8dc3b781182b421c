namespace CALTADEX.f;

public static class FS
{
    static readonly char[] invalid = [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(i => (char)i)];

    /// <summary>
    /// Replaces each character that Windows does not allow in a file name with '_', e.g.
    /// "a/b:c" gives "a_b_c".
    /// </summary>
    public static string sanitiseFilename(string name) =>
        new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
}
