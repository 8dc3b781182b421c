/*
 * Wraps the .NET TryParse methods in two forms per type: one passes the parsed value to fn, or the
 * unparsed string to an optional fail callback, and the other returns def when parsing fails, so
 * bad input never throws.
 */
namespace App.Helpers;

public static class parse
{
    /// <summary>
    /// When fail is null, an unparsable string is silently ignored.
    /// </summary>
    public static void ParseInt32(string s, Action<Int32> fn, Action<string>? fail = null)
    {
        if (Int32.TryParse(s, out var v))
        {
            fn(v);
            return;
        }

        if (fail is not null) fail(s);
    }

    public static Int32 ParseInt32(string s, Int32 def)
    {
        return Int32.TryParse(s, out var v) ? v : def;
    }

    public static void ParseInt64(string s, Action<Int64> fn, Action<string>? fail = null)
    {
        if (Int64.TryParse(s, out var v))
        {
            fn(v);
            return;
        }

        if (fail is not null) fail(s);
    }

    public static Int64 ParseInt64(string s, Int64 def)
    {
        return Int64.TryParse(s, out var v) ? v : def;
    }

    /// <summary>
    /// Single and Double parse with the current culture, so the accepted decimal separator follows
    /// the machine's settings.
    /// </summary>
    public static void ParseSingle(string s, Action<Single> fn, Action<string>? fail = null)
    {
        if (Single.TryParse(s, out var v))
        {
            fn(v);
            return;
        }

        if (fail is not null) fail(s);
    }

    public static Single ParseSingle(string s, Single def)
    {
        return Single.TryParse(s, out var v) ? v : def;
    }

    public static void ParseDouble(string s, Action<Double> fn, Action<string>? fail = null)
    {
        if (Double.TryParse(s, out var v))
        {
            fn(v);
            return;
        }

        if (fail is not null) fail(s);
    }

    public static Double ParseDouble(string s, Double def)
    {
        return Double.TryParse(s, out var v) ? v : def;
    }

    public static void boolean(string s, Action<Boolean> fn, Action<string>? fail = null)
    {
        if (Boolean.TryParse(s, out var v))
        {
            fn(v);
            return;
        }

        if (fail is not null) fail(s);
    }

    public static Boolean boolean(string s, Boolean def)
    {
        return Boolean.TryParse(s, out var v) ? v : def;
    }

    /// <summary>
    /// A null or unknown name returns def; Enum.TryParse also accepts numeric strings, so "7"
    /// parses even if 7 names no member.
    /// </summary>
    public static T enumeration<T>(string? value, T def) where T : struct =>
        Enum.TryParse<T>(value, out var v) ? v : def;
}
