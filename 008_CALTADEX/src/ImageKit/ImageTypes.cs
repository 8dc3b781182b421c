using CALTADEX.ImageKit.Internal;

namespace CALTADEX.ImageKit;

/// <summary>Parts of a file that TiffReader leaves out when asked.</summary>
[Flags]
public enum ImageLoadSkipSections
{
    None = 0,
    Hash = 1,
    AutoInvert = 2,
    Calibration = 4,
    NLDCalibration = 8,
}

public class ImageLoadException : Exception
{
    public ImageLoadException(string message) : base(message) { }
    public ImageLoadException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>TIFF ResolutionUnit values.</summary>
public enum ResolutionUnit
{
    None = 1,
    Inch = 2,
    Centimeter = 3,
}

/// <summary>A TIFF rational, stored as numerator then denominator.</summary>
public class RationalNumber
{
    public RationalNumber(int numerator, int denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    public int Numerator { get; }
    public int Denominator { get; }
    public double DecimalValue => (double)Numerator / Denominator;
}

/// <summary>A typed key of a PolyDictionary.</summary>
public sealed class PolyDictionaryKey<T>
{
}

/// <summary>Values of several types, each under a key that carries its type. Add replaces an earlier value.</summary>
public class PolyDictionary
{
    private readonly Dictionary<object, object?> values = new();

    public void Add<T>(PolyDictionaryKey<T> key, T value) => values[key] = value;

    public bool TryGetValue<T>(PolyDictionaryKey<T> key, out T value)
    {
        var found = values.TryGetValue(key, out var v);
        value = found ? (T)v! : default!;
        return found;
    }
}

/// <summary>The keys under which TiffReader keeps TIFF fields in ImageMemory.Tags.</summary>
public static class CustomTags
{
    public static readonly PolyDictionaryKey<int> PhotometricInterpretationKey = new();
    public static readonly PolyDictionaryKey<ResolutionUnit> ResolutionUnit = new();
    public static readonly PolyDictionaryKey<RationalNumber> HorizontalResolution = new();
    public static readonly PolyDictionaryKey<RationalNumber> VerticalResolution = new();
    public static readonly PolyDictionaryKey<RationalNumber> HorizontalPosition = new();
    public static readonly PolyDictionaryKey<RationalNumber> VerticalPosition = new();
}

/// <summary>Calibrated value for each raw pixel value 0..Length-1.</summary>
public class CalibrationTable
{
    private readonly double[] values;

    /// <summary>The identity table: each raw value calibrates to itself.</summary>
    public CalibrationTable(int size) : this(size, raw => raw) { }

    public CalibrationTable(int size, CalibrationFunction f)
    {
        values = new double[size];
        for (int raw = 0; raw < size; raw++) values[raw] = f(raw);
    }

    public int Length => values.Length;

    public double this[int raw] => values[raw];

    public bool IsIdentity => values.Select((v, raw) => v == raw).All(same => same);
}
