using System;
using System.Collections.Generic;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Integer rectangle; right and bottom are exclusive, so pixels left..right-1 by top..bottom-1.
	/// </summary>
	public struct CRect
	{
		public int left;
		public int top;
		public int right;
		public int bottom;

		public static CRect r( int left, int top, int right, int bottom )
		{
			return new CRect { left = left, top = top, right = right, bottom = bottom };
		}

		public int Width( ) { return right - left; }

		public int Height( ) { return bottom - top; }

		public bool IsRectEmpty( ) { return Width() <= 0 || Height() <= 0; }

		public bool PtInRect( int x, int y )
		{
			return x >= left && x < right && y >= top && y < bottom;
		}

		/// <summary>
		/// The part of this rectangle that lies inside other (empty when they do not overlap).
		/// </summary>
		public CRect Intersect( CRect other )
		{
			return r( Math.Max(left, other.left), Math.Max(top, other.top), Math.Min(right, other.right), Math.Min(bottom, other.bottom) );
		}

		/// <summary>
		/// Every pixel of the rectangle, row by row.
		/// </summary>
		public IEnumerable<CPoint> Points( )
		{
			for( int y = top; y < bottom; y++ )
				for( int x = left; x < right; x++ )
					yield return CPoint.pt(x, y);
		}
	}
}
