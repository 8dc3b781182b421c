namespace CALTADEX.f {
/// <summary>A pixel position; equal when x and y are equal (struct equality).</summary>
public struct vec2i {
	public vec2i (int x,int y) { this.x = x ; this.y = y ; }
	public int x { get; set; }
	public int y { get; set; }
	public void set (int x,int y) { this.x = x ; this.y = y ; }
}
}
