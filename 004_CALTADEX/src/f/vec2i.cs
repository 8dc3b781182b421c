namespace CALTADEX.f {
/// <summary>A pixel position; equal when x and y are equal.</summary>
public struct vec2i : System.IEquatable<vec2i> {
	public vec2i (int x,int y) { this.x = x ; this.y = y ; }
	public int x { get; set; }
	public int y { get; set; }
	public void set (int x,int y) { this.x = x ; this.y = y ; }

	public bool Equals (vec2i o) => x == o.x && y == o.y ;
	public override bool Equals (object o) => o is vec2i v && Equals(v) ;
	public override int GetHashCode () => System.HashCode.Combine(x,y) ;
}
}
