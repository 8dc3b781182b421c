using CALTADEX.f;

namespace CALTADEX.ImageLib.Work
{
    /// <summary>
    /// Turns measure shapes into pixels. Lines and curves become the ordered pixels they pass
    /// through (point (x,y) lies in pixel (floor x, floor y)); area shapes become the set of pixels
    /// whose centres lie inside them.
    /// </summary>
    public class ShapeGeometry
    {
        readonly recti box;
        readonly bool[,] inside;

        ShapeGeometry(recti box, bool[,] inside) { this.box = box; this.inside = inside; }

        /// <summary>Straight segments from point to point.</summary>
        public static RasterizedLine rasterizeLine(MeasureShape s) =>
            joined(s.points.Select(p => new vec2i((int)Math.Floor(p.x), (int)Math.Floor(p.y))));

        /// <summary>A Catmull-Rom curve through the points (a single point or pair gives a line).</summary>
        public static RasterizedLine rasterizeCurve(MeasureShape s)
        {
            var p = s.points;
            if (p.Length < 3) return rasterizeLine(s);
            var samples = new List<vec2i>();
            for (int i = 0; i < p.Length - 1; i++)
            {
                vec2 p0 = p[Math.Max(i - 1, 0)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(i + 2, p.Length - 1)];
                int steps = Math.Max(1, (int)Math.Ceiling(2 * Math.Sqrt((p2.x - p1.x) * (p2.x - p1.x) + (p2.y - p1.y) * (p2.y - p1.y))));
                for (int k = 0; k <= steps; k++)
                {
                    double t = (double)k / steps;
                    samples.Add(new vec2i((int)Math.Floor(catmullRom(p0.x, p1.x, p2.x, p3.x, t)), (int)Math.Floor(catmullRom(p0.y, p1.y, p2.y, p3.y, t))));
                }
            }
            return joined(samples);
        }

        static double catmullRom(double a, double b, double c, double d, double t) =>
            0.5 * (2 * b + (c - a) * t + (2 * a - 5 * b + 4 * c - d) * t * t + (3 * b - a - 3 * c + d) * t * t * t);

        /// <summary>Bresenham segments between consecutive vertices, each pixel once in a row.</summary>
        static RasterizedLine joined(IEnumerable<vec2i> vertices)
        {
            var pts = new List<vec2i>();
            vec2i? prev = null;
            foreach (var v in vertices)
            {
                if (prev is null) pts.Add(v);
                else bresenham(prev.Value, v, pts);
                prev = v;
            }
            int x0 = pts.Min(q => q.x), y0 = pts.Min(q => q.y);
            return new RasterizedLine
            {
                points = pts.ToArray(),
                bounds = new recti(x0, y0, pts.Max(q => q.x) - x0 + 1, pts.Max(q => q.y) - y0 + 1),
            };
        }

        /// <summary>Adds the pixels after a up to b.</summary>
        static void bresenham(vec2i a, vec2i b, List<vec2i> pts)
        {
            int dx = Math.Abs(b.x - a.x), dy = -Math.Abs(b.y - a.y);
            int sx = a.x < b.x ? 1 : -1, sy = a.y < b.y ? 1 : -1, err = dx + dy;
            int x = a.x, y = a.y;
            while (x != b.x || y != b.y)
            {
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
                pts.Add(new vec2i(x, y));
            }
        }

        /// <summary>"rect" and "ellipse" fill the box of the points; other kinds the polygon of the points.</summary>
        public static ShapeGeometry rasterizeShape(MeasureShape s)
        {
            var p = s.points;
            double minx = p.Min(q => q.x), maxx = p.Max(q => q.x), miny = p.Min(q => q.y), maxy = p.Max(q => q.y);
            var box = new recti((int)Math.Floor(minx), (int)Math.Floor(miny), 0, 0);
            box.w = (int)Math.Ceiling(maxx) - box.x + 1;
            box.h = (int)Math.Ceiling(maxy) - box.y + 1;
            Func<double, double, bool> test = s.kind switch
            {
                "rect" => (x, y) => x >= minx && x < maxx && y >= miny && y < maxy,
                "ellipse" => (x, y) =>
                {
                    double rx = (maxx - minx) / 2, ry = (maxy - miny) / 2;
                    double u = (x - minx - rx) / rx, v = (y - miny - ry) / ry;
                    return u * u + v * v <= 1;
                },
                _ => (x, y) =>
                {
                    bool c = false;
                    for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                        if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                            c = !c;
                    return c;
                },
            };
            var inside = new bool[box.w, box.h];
            for (int j = 0; j < box.h; j++)
                for (int i = 0; i < box.w; i++)
                    inside[i, j] = test(box.x + i + 0.5, box.y + j + 0.5);
            return new ShapeGeometry(box, inside);
        }

        bool isInside(int i, int j) => i >= 0 && j >= 0 && i < box.w && j < box.h && inside[i, j];

        /// <summary>Calls fn(x, y) for every pixel of the shape, row by row.</summary>
        public void iterateInterior(Action<int, int> fn)
        {
            for (int j = 0; j < box.h; j++)
                for (int i = 0; i < box.w; i++)
                    if (inside[i, j]) fn(box.x + i, box.y + j);
        }

        /// <summary>Calls fn(x, y) for the pixels of the shape that touch a pixel outside it.</summary>
        public void iterateEdge(Action<int, int> fn)
        {
            for (int j = 0; j < box.h; j++)
                for (int i = 0; i < box.w; i++)
                    if (inside[i, j] && !(isInside(i - 1, j) && isInside(i + 1, j) && isInside(i, j - 1) && isInside(i, j + 1)))
                        fn(box.x + i, box.y + j);
        }
    }
}
