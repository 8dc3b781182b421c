using System.Drawing;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace CALTADEX.ImageKit;

/// <summary>
/// A grey image of 8- or 16-bit pixels with its TIFF fields (Tags), XMP and JSON elements and its
/// calibration table.
/// </summary>
public class ImageMemory
{
    private readonly ushort[] pixels;

    public ImageMemory(int width, int height, ImageMemoryDepth depth)
    {
        Width = width;
        Height = height;
        Depth = depth;
        pixels = new ushort[width * height];
        Calibration = new CalibrationTable(MaximumPossiblePixelValue + 1);
    }

    public int Width { get; }
    public int Height { get; }
    public ImageMemoryDepth Depth { get; }
    public int BytesPerPixel => Depth == ImageMemoryDepth.EightBit ? 1 : 2;
    public int MaximumPossiblePixelValue => Depth == ImageMemoryDepth.EightBit ? 255 : 65535;

    public PolyDictionary Tags { get; } = new();
    public XElement? XMPElement { get; set; }
    public string? JSONElement { get; set; }
    public CalibrationTable Calibration { get; set; }

    /// <summary>SHA-256 of the pixel values (hex), set by ComputeHash.</summary>
    public string? Hash { get; private set; }

    /// <summary>True when the PhotometricInterpretation is 0: zero is white.</summary>
    public bool BlackOnWhitePhotometricInterp =>
        Tags.TryGetValue(CustomTags.PhotometricInterpretationKey, out var p) && p == 0;

    public void ComputeHash()
    {
        var bytes = new byte[pixels.Length * 2];
        Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
        Hash = Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>The pixel value, or 0 outside the image.</summary>
    public double GetPixelValueS(int x, int y) =>
        x < 0 || y < 0 || x >= Width || y >= Height ? 0 : pixels[y * Width + x];

    public double GetPixelValueS(Point p) => GetPixelValueS(p.X, p.Y);

    public ushort GetPixelValueUncheckedS(int x, int y) => pixels[y * Width + x];

    public void SetPixelValueUnchecked(ushort value, int x, int y) => pixels[y * Width + x] = value;
}
