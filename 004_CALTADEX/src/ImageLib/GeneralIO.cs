/*
 * Dispatches an image open to a format reader chosen by the path's lowercased extension, so ".TIF"
 * and ".tif" both match; any unrecognised extension falls through to the standard image reader.
 */
namespace CALTADEX.ImageLib
{
    using TIFF;
    using STDIMG;
    public static class GeneralIO
    {
        /// <summary>
        /// When false, paths ending in .img or .set return null instead of being read.
        /// </summary>
        public static bool SupportIMG { get; set; } = false;

        public static async Task<Image?> open(string path)
        {
            var ext = Path.GetExtension(path).ToLower();
            if (ext == ".tif" || ext == ".tiff"
                || ext == ".gel")
                return await TIFF.IO.read(path);
            else if (ext == ".ds")
                return await DS.IO.read(path);
            else if (ext == ".img")
                return SupportIMG ? await FUJI.IO.read(path) : null;
            else if (ext == ".set")
                return SupportIMG ? await FUJI.IO.readSet(path) : null;
            else
                return await STDIMG.IO.read(path); 
        }
    }
}
