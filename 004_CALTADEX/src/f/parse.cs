/*
 * Lenient parsing helpers for int, long, float, double, bool and enums, built on the standard
 * TryParse. Each callback form calls fn with the parsed value, or calls fail with the original
 * string if fail is given; otherwise it does nothing. Each default form returns def on failure.
 * Numbers are parsed using the current culture.
 */
namespace CALTADEX.f {
public static class parse {
	public static void int_32 (string s,System.Action<int> fn,System.Action<string> fail = null) { int v; if (int.TryParse(s,out v))  fn(v) ; else if (fail != null) fail(s); }
	public static int int_32 (string s,int def) { int v; if (int.TryParse(s,out v)) return v; else return def; }

	public static void int_64 (string s,System.Action<long> fn,System.Action<string> fail = null) { long v; if (long.TryParse(s,out v)) fn(v); else if (fail != null) fail(s); }
	public static long int_64 (string s,long def) { long v; if (long.TryParse(s,out v)) return v; else return def; }

	public static void real_32 (string s,System.Action<float> fn,System.Action<string> fail = null) { float v; if (float.TryParse(s,out v)) fn(v); else if (fail != null) fail(s); }
	public static float real_32 (string s,float def) { float v; if (float.TryParse(s,out v)) return v; else return def; }

	public static void real_64 (string s,System.Action<double> fn,System.Action<string> fail = null) { double v; if (double.TryParse(s,out v)) fn(v); else if (fail != null) fail(s); }
	public static double real_64 (string s,double def) { double v; if (double.TryParse(s,out v)) return v; else return def; }

	public static void boolean (string s,System.Action<bool> fn,System.Action<string> fail = null) { bool v; if (bool.TryParse(s,out v)) fn(v); else if (fail != null) fail(s); }
	public static bool boolean (string s,bool def) { bool v; if (bool.TryParse(s,out v)) return v; else return def; }
	/// <summary>
	/// Enum.TryParse is case-sensitive and also accepts numeric strings such as "7", even when no
	/// member has that value.
	/// </summary>
	public static T enumeration<T>(string value,T def) where T : struct { T v; if (System.Enum.TryParse<T>(value,out v)) return v; else return def; }
}
}
