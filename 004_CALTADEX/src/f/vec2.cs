namespace CALTADEX.f {
/// <summary>A point in image coordinates, as the JSON bodies send it.</summary>
public struct vec2 {
	public vec2 (double x,double y) { this.x = x ; this.y = y ; }
	public double x { get; set; }
	public double y { get; set; }
}
}
