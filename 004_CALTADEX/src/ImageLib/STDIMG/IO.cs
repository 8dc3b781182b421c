using StbImageSharp;

namespace CALTADEX.ImageLib.STDIMG
{
    /// <summary>
    /// Reads standard 8-bit images (PNG, JPEG, BMP, ...) into one page: grey images as one sample
    /// a pixel, all others as RGB. Bytes that are no such image give null.
    /// </summary>
    public static class IO
    {
        public static async Task<Image?> read(string path)
        {
            byte[] bytes = await File.ReadAllBytesAsync(path);
            if (ImageInfo.FromStream(new MemoryStream(bytes)) is not ImageInfo info)
                return null;
            bool grey = info.ColorComponents == ColorComponents.Grey || info.ColorComponents == ColorComponents.GreyAlpha;
            var img = ImageResult.FromMemory(bytes, grey ? ColorComponents.Grey : ColorComponents.RedGreenBlue);
            var page = new Page
            {
                name = Path.GetFileNameWithoutExtension(path),
                width = img.Width,
                height = img.Height,
                bitsPerSample = 8,
                samplesPerPixel = grey ? 1 : 3,
                metadata = new Dictionary<string, object>(),
                pixels = img.Data.Select(b => (ushort)b).ToArray(),
                mmscalex = -1,
                mmscaley = -1,
                calibration = new ZeroCal(255),
            };
            var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            return new Image("STD/" + (ext == "JPG" ? "JPEG" : ext), path, new[] { page }, Mimera.MimeraHash.Verification.NotApplicable);
        }
    }
}
