namespace CALTADEX.f {
/// <summary>The pixels a line or curve passes through, in order, and the rectangle holding them.</summary>
public class RasterizedLine {
	public vec2i[] points { get; set; }
	public recti bounds { get; set; }
}
}
