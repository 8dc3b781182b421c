namespace CALTADEX.f {
/// <summary>
/// Integer rectangle in pixels: x,y is the top-left corner, w,h the size (pixels x..x+w-1).
/// </summary>
public struct recti {
	public recti (int x,int y,int w,int h) { this.x = x ; this.y = y ; this.w = w ; this.h = h ; }

	public int x { get; set; }
	public int y { get; set; }
	public int w { get; set; }
	public int h { get; set; }
	public int left => x ;
	public int top => y ;

	/// <summary>Clips the rectangle to a page of W x H pixels.</summary>
	public void limitTo (int W,int H) {
		int x0 = System.Math.Clamp(x,0,W), y0 = System.Math.Clamp(y,0,H) ;
		int x1 = System.Math.Clamp(x+w,0,W), y1 = System.Math.Clamp(y+h,0,H) ;
		x = x0 ; y = y0 ; w = x1-x0 ; h = y1-y0 ;
	}

	public static bool contains (recti r,vec2i p) => p.x >= r.x && p.y >= r.y && p.x < r.x+r.w && p.y < r.y+r.h ;
}
}
