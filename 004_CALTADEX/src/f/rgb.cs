/*
 * Colour value with named constants; the channels are plain ints and the constructor does not
 * clamp them, so values stay in 0..255 only if callers keep them there.
 */
namespace CALTADEX.f {
/// <summary>An 8-bit colour, channels 0..255.</summary>
public struct rgb {
	public rgb (int r,int g,int b) { this.r = r ; this.g = g ; this.b = b ; }
	public int r { get; set; }
	public int g { get; set; }
	public int b { get; set; }

	/// <summary>
	/// The named colours are the primaries and their pairwise mixes at full intensity, plus black
	/// and white.
	/// </summary>
	public static readonly rgb black = new (0,0,0) ;
	public static readonly rgb white = new (255,255,255) ;
	public static readonly rgb red = new (255,0,0) ;
	public static readonly rgb green = new (0,255,0) ;
	public static readonly rgb blue = new (0,0,255) ;
	public static readonly rgb yellow = new (255,255,0) ;
	public static readonly rgb cyan = new (0,255,255) ;
	public static readonly rgb magenta = new (255,0,255) ;
}
}
