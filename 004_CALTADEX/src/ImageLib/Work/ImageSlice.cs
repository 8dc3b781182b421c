namespace CALTADEX.ImageLib.Work
{
    /// <summary>
    /// One displayed layer of an image: a page, the PixelInterp name that turns its pixels into
    /// grey values, the grey range shown (histo) and the FalseColor ramp it is drawn with (color).
    /// </summary>
    public class ImageSlice
    {
        public int page { get; set; }
        public string intensity { get; set; }
        public range_t histo { get; set; }
        public string color { get; set; }

        /// <summary>Grey pages read channel 0, colour pages their luminance, over the full range.</summary>
        public static ImageSlice defaultSlice(Page p, int i) => new ImageSlice
        {
            page = i,
            intensity = p.samplesPerPixel > 1 ? PixelInterp.rgbToGrey : PixelInterp.zeroIsBackground,
            histo = new range_t(0, p.greyUpperBound),
            color = "whiteOnBlack",
        };

        /// <summary>Gives the slices the fluorescence ramps in turn (red, green, blue, cyan, red, ...).</summary>
        public static ImageSlice[] assignFluorColors(ImageSlice[] slices)
        {
            for (int i = 0; i < slices.Length; i++)
                slices[i].color = FalseColor.fluors[i % FalseColor.fluors.Length];
            return slices;
        }

        /// <summary>The lowest and highest grey value in the page (channel 0 of each pixel).</summary>
        public static range_t autoRange(Page p)
        {
            int lo = int.MaxValue, hi = int.MinValue;
            for (int y = 0; y < p.height; y++)
                for (int x = 0; x < p.width; x++)
                {
                    int v = p.grey(x, y, 0);
                    lo = Math.Min(lo, v); hi = Math.Max(hi, v);
                }
            return new range_t(lo, hi);
        }
    }
}
