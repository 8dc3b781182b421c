namespace CALTADEX.ImageLib.DS
{
    /// <summary>
    /// A .ds dataset: an INI-style text file whose UNSEP_CHANNEL{n}=path lines name one image file
    /// a channel (relative paths are taken from the .ds file's folder). Other lines are ignored.
    /// </summary>
    public static class IO
    {
        /// <summary>The channel files, as full paths, in file order.</summary>
        public static async Task<string[]> DSContents(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            return (await File.ReadAllLinesAsync(path))
                .Where(l => l.StartsWith("UNSEP_CHANNEL") && l.Contains('='))
                .Select(l => Path.GetFullPath(l.Split('=')[1].Trim(), dir))
                .ToArray();
        }

        /// <summary>
        /// Opens every channel and puts their pages, in order, into one image. The checksum state
        /// is the weakest of the channels'.
        /// </summary>
        public static async Task<Image> read(string path)
        {
            var pages = new List<Page>();
            var verification = Mimera.MimeraHash.Verification.NotApplicable;
            foreach (var file in await DSContents(path))
            {
                var img = await GeneralIO.open(file);
                pages.AddRange(img.page);
                if (img.cyverification == Mimera.MimeraHash.Verification.NotVerified
                    || (img.cyverification == Mimera.MimeraHash.Verification.Verified && verification == Mimera.MimeraHash.Verification.NotApplicable))
                    verification = img.cyverification;
            }
            return new Image("DS", path, pages.ToArray(), verification);
        }
    }
}
