namespace CALTADEX.ImageKit;

/// <summary>An RGB colour, 0..255 per channel.</summary>
public struct Colori
{
    public int r, g, b;
    public Colori(int r, int g, int b) { this.r = r; this.g = g; this.b = b; }
}

/// <summary>Grey ramps: def and blackZero draw zero black, whiteZero draws zero white.</summary>
public enum colorSpectrum_t
{
    def,
    whiteZero,
    blackZero,
}

/// <summary>One layer to render: its pixels, the level range mapped onto the ramp, and the ramp.</summary>
public struct imageComponent_t
{
    public ImageMemory imageMemory;
    public (int lo, int hi) range;
    public colorSpectrum_t colorSpectrum;
}

public static class FalseColorMapper
{
    /// <summary>Maps 0..1 to a grey colour of the ramp.</summary>
    public static Func<double, Colori> mapFromDisplaySettings(colorSpectrum_t spectrum) => v =>
    {
        int grey = (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        if (spectrum == colorSpectrum_t.whiteZero) grey = 255 - grey;
        return new Colori(grey, grey, grey);
    };
}

public static class HistogramAnalysis
{
    /// <summary>
    /// The pixel values at 0.5 % and 99.5 % of the histogram, so a few outliers do not squash the
    /// display; hi is always above lo.
    /// </summary>
    public static (int lo, int hi) autoLevels(ImageMemory img)
    {
        var histogram = new long[img.MaximumPossiblePixelValue + 1];
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
                histogram[img.GetPixelValueUncheckedS(x, y)]++;
        long total = (long)img.Width * img.Height, cut = total / 200, sum = 0;
        int lo = 0, hi = histogram.Length - 1;
        while (lo < hi && (sum += histogram[lo]) <= cut) lo++;
        sum = 0;
        while (hi > lo && (sum += histogram[hi]) <= cut) hi--;
        return (lo, Math.Max(hi, lo + 1));
    }
}
