using CALTADEX.f;

namespace CALTADEX.ImageLib.Work
{
    /// <summary>
    /// Draws slices as 8-bit RGB (three bytes a pixel, rows without padding): each slice's grey
    /// value is scaled over its histo range to 0..1, coloured by its FalseColor ramp, and the
    /// slices' colours add up, saturating at 255.
    /// </summary>
    public static class Render
    {
        /// <summary>
        /// Renders the src rectangle at outWidth pixels wide (height in proportion, nearest pixel).
        /// With saturationColor (a colour name: red, green, blue, yellow, cyan, magenta, white,
        /// black) a pixel whose grey value is at the top of
        /// its page's range is painted that colour.
        /// </summary>
        public static byte[] render(Image image, ImageSlice[] slices, recti src, uint outWidth, string? saturationColor)
        {
            int ow = (int)outWidth;
            int oh = Math.Max(1, (int)Math.Round((double)src.h * ow / src.w));
            rgb? sat = saturationColor switch
            {
                "red" => rgb.red, "green" => rgb.green, "blue" => rgb.blue, "yellow" => rgb.yellow,
                "cyan" => rgb.cyan, "magenta" => rgb.magenta, "white" => rgb.white, "black" => rgb.black,
                _ => null,
            };
            var layers = slices.Select(s => layer(image, s)).ToArray();
            var pages = slices.Select(s => image.page[s.page]).ToArray();
            byte[] d = new byte[ow * oh * 3];
            for (int oy = 0; oy < oh; oy++)
                for (int ox = 0; ox < ow; ox++)
                {
                    int sx = src.x + (int)((long)ox * src.w / ow), sy = src.y + (int)((long)oy * src.h / oh);
                    int r = 0, g = 0, b = 0;
                    bool saturated = false;
                    for (int i = 0; i < layers.Length; i++)
                    {
                        int v = layers[i].grey(pages[i], sx, sy);
                        if (v < 0) continue;
                        saturated |= v >= pages[i].greyUpperBound;
                        rgb c = layers[i].shade(v);
                        r += c.r; g += c.g; b += c.b;
                    }
                    if (saturated && sat is rgb s) { r = s.r; g = s.g; b = s.b; }
                    int o = (oy * ow + ox) * 3;
                    d[o] = (byte)Math.Min(255, r); d[o + 1] = (byte)Math.Min(255, g); d[o + 2] = (byte)Math.Min(255, b);
                }
            return d;
        }

        /// <summary>
        /// Straightens the strip of the given width along the polyline: row k of the result lies
        /// k pixels along the line, column 0 on its right-hand side when walking along it on screen
        /// (y down), so a line drawn downwards cuts the strip out as it stands in the image.
        /// </summary>
        public static LineCutout renderLineCutout(Image image, ImageSlice slice, vec2[] points, uint width)
        {
            var page = image.page[slice.page];
            var l = layer(image, slice);
            var segLen = points.Zip(points.Skip(1), (a, b) => Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y))).ToArray();
            int h = Math.Max(1, (int)Math.Round(segLen.Sum()));
            int w = (int)width;
            byte[] d = new byte[w * h * 3];
            int seg = 0;
            double segStart = 0;
            for (int k = 0; k < h; k++)
            {
                while (seg < segLen.Length - 1 && k >= segStart + segLen[seg]) { segStart += segLen[seg]; seg++; }
                vec2 a = points[Math.Min(seg, points.Length - 1)], b = points[Math.Min(seg + 1, points.Length - 1)];
                double len = segLen.Length > 0 ? segLen[seg] : 0;
                double ux = len > 0 ? (b.x - a.x) / len : 0, uy = len > 0 ? (b.y - a.y) / len : 1;
                double px = a.x + ux * (k - segStart), py = a.y + uy * (k - segStart);
                for (int c = 0; c < w; c++)
                {
                    double o = c - (w - 1) / 2.0;
                    int v = l.grey(page, (int)Math.Floor(px + uy * o), (int)Math.Floor(py - ux * o));
                    rgb col = v < 0 ? rgb.black : l.shade(v);
                    int i = (k * w + c) * 3;
                    d[i] = (byte)col.r; d[i + 1] = (byte)col.g; d[i + 2] = (byte)col.b;
                }
            }
            return new LineCutout { pixels = d, w = (uint)w, h = (uint)h };
        }

        sealed class Layer
        {
            public Func<Page, int, int, int> grey;
            public Func<int, rgb> shade;
        }

        static Layer layer(Image image, ImageSlice s)
        {
            var page = image.page[s.page];
            var ramp = FalseColor.find(s.color);
            double lo = s.histo.lo, span = s.histo.hi - s.histo.lo;
            return new Layer
            {
                grey = PixelInterp.pixelInterpNamed(s.intensity, page.greyUpperBound),
                shade = v => ramp(Math.Clamp((v - lo) / span, 0, 1)),
            };
        }
    }
}
