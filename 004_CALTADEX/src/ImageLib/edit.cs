/*
 * Applies in-place geometric edits (mirroring, cropping, quarter turns and rotation by any angle)
 * to every page of an image whose pixels are interleaved ushort samples, row-major, with
 * samplesPerPixel values per pixel. The public apply maps the instruction's type to a per-page
 * routine and hands it to the private apply, which runs it on each page in turn. Routines that
 * change the page size build a new buffer, then replace width, height and pixels together.
 * Rotation works out its bounding box and mapping in floating point, then resamples with 10-bit
 * fixed-point bilinear interpolation.
 */
using System.Linq;

namespace CALTADEX.ImageLib {
/// <summary>
/// Only the field that matches type is read: cropRect for "crop", and rotationAngle in degrees for
/// "rot". If that field is null, Value throws.
/// </summary>
public class EditInstruction {
	public string type { get; set; }
	public f.recti? cropRect { get; set; }
	public int? rotationAngle { get; set; }
}

public static class Edit {
	/// <summary>
	/// Fixed-point layout for rotation: there are 10 fractional bits, so 1.0 is 1024 and the mask
	/// 1023 keeps the fraction. Twice the shift (20) undoes the product of an x weight and a y
	/// weight.
	/// </summary>
	const int _GONIO_BITSHIFT = 10 ;
	const int _GONIO_BITSHIFT_x_2 = _GONIO_BITSHIFT * 2 ;
	const int _GONIO_SCALE = 1 << _GONIO_BITSHIFT ;
	const int _GONIO_MASK = _GONIO_SCALE-1 ;

	/// <summary>
	/// A type that matches no case falls through the switch and leaves the image unchanged.
	/// </summary>
	public static void apply (Image img,EditInstruction edit) {
		switch (edit.type) {
			case "flipx": apply(img,p => flipx(p)) ; break ;
			case "flipy": apply(img,p => flipy(p)) ; break ;
			case "crop": apply(img,p => crop(p,edit.cropRect.Value)); break ;
			case "rot-90": apply(img,p => rotleft(p)) ; break ;
			case "rot+90": apply(img,p => rotright(p)) ; break ;
			// If the metadata has key "262" and its first value is nonzero, uncovered areas are
			// filled with greyUpperBound; otherwise they are filled with 0.
			case "rot": apply(img,p => rot(p,edit.rotationAngle.Value,p.metadata.ContainsKey("262")&&((ushort[])p.metadata["262"])[0] != 0 ? p.greyUpperBound : 0)) ; break ;
		}
	}

	static void apply (Image img,System.Action<Page> fn) {
		// All pages are checked before any is edited, so an image with even one non-ushort[]
		// buffer is rejected whole.
		if (img.page.Any(p => p.pixels.GetType() != typeof(ushort[])))
			throw new System.NotSupportedException("Cannot edit mapped images");

		foreach (Page p in img.page)
			fn(p);
	}

	static void flipx (Page p) {
		int width = p.width ;
		int halfWidth = width / 2 ;
		int spp = p.samplesPerPixel ;
		ushort[] ps = (ushort[])p.pixels;

		for (int y=0;y<p.height;++y)
			for (int x=0;x<halfWidth;++x)
				for (int q=0;q<p.samplesPerPixel;++q) {
					// Pixel x swaps with width-x-1, sample by sample. For width 5, halfWidth is 2,
					// so columns 0↔4 and 1↔3 swap and column 2 stays.
					int mirrorx = width-x-1 ;
					ushort pix = ps[ (y*width*spp) + (x*spp)+q ] ;
					ps[ (y*width*spp) + (x*spp)+q ] = ps[ (y*width*spp) + (mirrorx*spp)+q ] ;
					ps[ (y*width*spp) + (mirrorx*spp)+q ] = pix ;
				}
	}

	static void flipy (Page p) {
		int width = p.width ;
		int height = p.height ;
		int halfHeight = height / 2 ;
		int spp = p.samplesPerPixel ;
		ushort[] ps = (ushort[])p.pixels;

		// Rows swap as whole runs of width*spp samples. For height 5, rows 0↔4 and 1↔3 swap and
		// row 2 stays.
		for (int y=0;y<halfHeight;++y)
			for (int x=0;x<width*spp;++x) {
				int mirrory = height-y-1 ;
				ushort pix = ps[ (y*width*spp) + x ] ;
				ps[ (y*width*spp) + x ] = ps[ (mirrory*width*spp) + x ] ;
				ps[ (mirrory*width*spp) + x ] = pix ;
			}
	}


	static void crop (Page p,f.recti r) {
		int spp = p.samplesPerPixel ;
		int width = p.width ;
		ushort[] ps = (ushort[])(p.pixels);
		ushort[] pn = new ushort[ r.w*r.h*spp ] ;
		
		for (int y=0;y<r.h;++y)
			for (int x=0;x<r.w;++x)
				for (int q=0;q<spp;++q)
					pn[ (y*r.w*spp) + (x*spp)+q ] = ps[ ((y+r.y)*width*spp) + (x*spp)+(r.x*spp)+q ] ;

		p.width = r.w ;
		p.height = r.h ;
		p.pixels = pn ;
	}

	static void rotleft (Page p) {
		ushort[] ps = (ushort[])(p.pixels);
		int spp = p.samplesPerPixel;
		ushort[] pn = new ushort[ p.width*p.height*spp ];
		int width = p.width;
		int height = p.height;

		for (int y=0;y<height;++y)
			for (int x=0;x<width;++x) {
				// newx is the output row, and its stride is height*spp because the new width is
				// the old height. Source (x,y) lands at row width-x-1, column y, so on a 3×2 page
				// the top-right pixel becomes the top-left: a counter-clockwise turn.
				int newx = width-x-1 ;
				int newy = y;
				for (int q=0;q<spp;++q)
					pn[ (newx*height*spp) + (newy*spp)+q ] = ps[ (y*width*spp) + (x*spp)+q ] ;
			}

		p.width = height ;
		p.height = width ;
		p.pixels = pn ;
	}

	static void rotright (Page p) {
		ushort[] ps = (ushort[])(p.pixels);
		int spp = p.samplesPerPixel;
		ushort[] pn = new ushort[ p.width*p.height*spp ];
		int width = p.width;
		int height = p.height;

		for (int y=0;y<height;++y)
			for (int x=0;x<width;++x) {
				// Source (x,y) lands at output row x, column height-y-1, so on a 3×2 page pixel
				// (0,0) goes to the top-right: a clockwise turn.
				int newx = x;
				int newy = height-y-1;
				for (int q=0;q<spp;++q)
					pn[ (newx*height*spp) + (newy*spp)+q ] = ps[ (y*width*spp) + (x*spp)+q ] ;
			}

		p.width = height ;
		p.height = width ;
		p.pixels = pn ;
	}

	static void rot (Page p,int deg,int nBackground) {
		double TWOPI=System.Math.PI * 2.0 ;

		// 0.01745 approximates pi/180. A single wrap step brings angles between -360 and 360
		// degrees into 0..2π.
		double radians=(double)deg * 0.01745 ;
		if(radians>TWOPI)
			radians-=TWOPI ;
		if(radians<0.0)
			radians+=TWOPI ;

		double dSinTheta=System.Math.Sin(radians);
		double dCosTheta=System.Math.Cos(radians);

		double adSinTheta=System.Math.Abs(dSinTheta);
		double adCosTheta=System.Math.Abs(dCosTheta);

		int widthOrig=p.width;
		int heightOrig=p.height;

		// This is the truncated axis-aligned box around the rotated page; a 100×50 page at 90
		// degrees gives 50×100.
		int widthTarget=(int)(adCosTheta*widthOrig+adSinTheta*heightOrig);
		int heightTarget=(int)(adSinTheta*widthOrig+adCosTheta*heightOrig);

		ushort[] pPixTarget=new ushort[widthTarget * heightTarget * p.samplesPerPixel];

		double e=(dCosTheta<0.0 ? adCosTheta*widthOrig : 0.0)+(dSinTheta<0.0 ? adSinTheta*heightOrig : 0.0);
		double f=(dSinTheta>0.0 ? dSinTheta*widthOrig : 0.0)+(dCosTheta<0.0 ? adCosTheta*heightOrig : 0.0);
		// g and h are the source coordinates of target pixel (0,0). Target pixel (x,y) samples
		// source (g + x·cos − y·sin, h + x·sin + y·cos). At 0 degrees, e, f, g and h are all 0,
		// which gives the identity mapping.
		double g=-e*dCosTheta+f*dSinTheta;
		double h=-e*dSinTheta-f*dCosTheta;

		int ScaledSin=(int)(dSinTheta*_GONIO_SCALE+0.5);
		int ScaledCos=(int)(dCosTheta*_GONIO_SCALE+0.5);
		int ScaledE=(int)(g*_GONIO_SCALE+0.5);
		int ScaledF=(int)(h*_GONIO_SCALE+0.5);

		Gonio16bit(pPixTarget, p, widthTarget, heightTarget, widthOrig, heightOrig, ScaledSin, ScaledCos, ScaledE, ScaledF, nBackground);

		p.pixels = pPixTarget;
		p.width = widthTarget;
		p.height = heightTarget;
	}

	static void Gonio16bit (ushort[] pPixTarget,Page page,int widthTarget,int heightTarget,int widthOrig,int heightOrig,int ScaledSin,int ScaledCos,int ScaledE,int ScaledF,int nBackground) {
		int ind=0;

		ushort GetPixelValueAtOffsetS(int x,int y,int w) {
			return page.pixels[y*page.width*page.samplesPerPixel + x*page.samplesPerPixel + w] ;
		}

		void SetPixelValueIndex(int idx,ushort z) {
			pPixTarget[idx] = z;
		}

		int spp = page.samplesPerPixel ;

		for (int y=0;y<heightTarget;++y) {
			// Each row starts at its own fixed-point source point, then steps by (cos, sin) per
			// column, so no multiply is needed per pixel.
			int srcX = ScaledE - ScaledSin*y ;
			int srcY = ScaledF + ScaledCos*y ;

			for (int x=0;x<widthTarget;++x) {
				// The arithmetic shift floors and the mask keeps a non-negative fraction, so srcX
				// = -1 gives ix = -1 and fracX = 1023.
				long fracX = srcX & _GONIO_MASK ;
				long fracY = srcY & _GONIO_MASK ;
				long invX = _GONIO_SCALE - fracX ;
				long invY = _GONIO_SCALE - fracY ;
				int ix = srcX >> _GONIO_BITSHIFT ;
				int iy = srcY >> _GONIO_BITSHIFT ;

				if (ix >= 0 && ix < widthOrig-1 && iy >= 0 && iy < heightOrig-1) {
					// fully inside: bilinear blend of the four neighbours
					for (int q=0;q<spp;++q) {
						// The four weights sum to 1024·1024, and long is needed because weight
						// times a 65535 sample overflows int. For example, with fracX 256 and
						// fracY 0, the shift by 20 leaves 0.75 of (ix,iy) plus 0.25 of (ix+1,iy).
						long v = invX*invY*GetPixelValueAtOffsetS(ix,iy,q) ;
						v += fracX*invY*GetPixelValueAtOffsetS(ix+1,iy,q) ;
						v += invX*fracY*GetPixelValueAtOffsetS(ix,iy+1,q) ;
						v += fracX*fracY*GetPixelValueAtOffsetS(ix+1,iy+1,q) ;
						SetPixelValueIndex(ind*spp+q,(ushort)(v >> _GONIO_BITSHIFT_x_2)) ;
					}
				} else {
					// on or past the edge: neighbours outside the source use the background
					for (int q=0;q<spp;++q) {
						// Each neighbour is range-checked on its own, so border pixels blend real
						// samples with nBackground.
						long v = invX*invY*(ix >= 0 && ix < widthOrig && iy >= 0 && iy < heightOrig ? GetPixelValueAtOffsetS(ix,iy,q) : nBackground) ;
						v += fracX*invY*(ix >= -1 && ix < widthOrig-1 && iy >= 0 && iy < heightOrig ? GetPixelValueAtOffsetS(ix+1,iy,q) : nBackground) ;
						v += invX*fracY*(ix >= 0 && ix < widthOrig && iy >= -1 && iy < heightOrig-1 ? GetPixelValueAtOffsetS(ix,iy+1,q) : nBackground) ;
						v += fracX*fracY*(ix >= -1 && ix < widthOrig-1 && iy >= -1 && iy < heightOrig-1 ? GetPixelValueAtOffsetS(ix+1,iy+1,q) : nBackground) ;
						SetPixelValueIndex(ind*spp+q,(ushort)(v >> _GONIO_BITSHIFT_x_2)) ;
					}
				}

				srcX += ScaledCos ;
				srcY += ScaledSin ;
				++ind ;
			}
		}
	}
}

} // ns
