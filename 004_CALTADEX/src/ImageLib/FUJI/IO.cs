using System.Globalization;

namespace CALTADEX.ImageLib.FUJI
{
    /// <summary>
    /// Fuji BAS/FLA imaging-plate scans: a .img file of raw pixels (8-bit, or 16-bit big-endian)
    /// beside a .inf text header, one value a line: header, original name, plate size, pixel size
    /// x and y (micrometres), bits a pixel, width, height, sensitivity, latitude, date, ...
    /// A .set file lists one .img path a line (relative paths from the .set file's folder).
    /// </summary>
    public static class IO
    {
        public static async Task<Image> read(string path) =>
            new Image("FUJI/IMG", path, new[] { await readPage(path) }, Mimera.MimeraHash.Verification.NotApplicable);

        public static async Task<Image> readSet(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            var pages = new List<Page>();
            foreach (var line in await File.ReadAllLinesAsync(path))
                if (line.Trim().Length > 0)
                    pages.Add(await readPage(Path.GetFullPath(line.Trim(), dir)));
            return new Image("FUJI/SET", path, pages.ToArray(), Mimera.MimeraHash.Verification.NotApplicable);
        }

        static async Task<Page> readPage(string path)
        {
            string[] inf = (await File.ReadAllLinesAsync(Path.ChangeExtension(path, ".inf"))).Select(l => l.Trim()).ToArray();
            double num(int i) => double.Parse(inf[i], CultureInfo.InvariantCulture);
            int bits = (int)num(5), width = (int)num(6), height = (int)num(7);
            byte[] raw = await File.ReadAllBytesAsync(path);
            int bytesPer = bits > 8 ? 2 : 1;
            var pixels = new ushort[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = bytesPer == 2 ? (ushort)(raw[2 * i] << 8 | raw[2 * i + 1]) : raw[i];
            string[] names = { "header", "original", "plate", "pixelSizeX", "pixelSizeY", "bits", "width", "height", "sensitivity", "latitude", "date" };
            var metadata = new Dictionary<string, object>();
            for (int i = 0; i < inf.Length; i++)
                metadata[i < names.Length ? names[i] : "inf" + i] = inf[i];
            return new Page
            {
                name = Path.GetFileNameWithoutExtension(path),
                width = width,
                height = height,
                bitsPerSample = bytesPer * 8,
                samplesPerPixel = 1,
                metadata = metadata,
                pixels = pixels,
                mmscalex = num(3) / 1000,
                mmscaley = num(4) / 1000,
                calibration = new PSLCal(num(3), num(8), num(9), (1 << bits) - 1),
            };
        }

        /// <summary>
        /// Photo-stimulated luminescence: PSL = (R/100)^2 * (4000/S) * 10^(L * (QL/G - 0.5)),
        /// R pixel size in micrometres, S sensitivity, L latitude, G the largest grey value.
        /// </summary>
        sealed class PSLCal : ICalibration
        {
            readonly double res, sensitivity, latitude;
            readonly int maxGrey;
            public PSLCal(double res, double sensitivity, double latitude, int maxGrey)
            {
                this.res = res; this.sensitivity = sensitivity; this.latitude = latitude; this.maxGrey = maxGrey;
                metadata = new Dictionary<string, string>();
            }
            public string unit => "PSL";
            public double min => lookup(0);
            public double max => lookup(maxGrey);
            public IDictionary<string, string> metadata { get; }
            public double lookup(int i) =>
                (res / 100) * (res / 100) * (4000 / sensitivity) * Math.Pow(10, latitude * ((double)i / maxGrey - 0.5));
        }
    }
}
