using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Background level under the colonies of a gel.
	/// </summary>
	public static class CBackgroundSubtractionObject
	{
		/// <summary>
		/// The mean pixel value of the background pixels, rounded; 0 when there are none.
		/// "nonspot": the pixels of the area of interest farther than the gel's non-spot margin
		/// (a square neighbourhood) from every colony; "manual": the pixels of the gel's manual
		/// background rectangle; any other mode: no background (0).
		/// </summary>
		public static int ComputeRawBackgroundForSpots( CColonyGel pGel, string BackgroundMode )
		{
			CTiff pTiff = pGel.GetTiff();
			CRect image = CRect.r(0, 0, pTiff.GetImageWidth(), pTiff.GetImageHeight());
			IEnumerable<CPoint> points;
			if( BackgroundMode == "manual" && pGel.GetManualBackgroundRect() is CRect manual )
			{
				points = manual.Intersect(image).Points();
			}
			else if( BackgroundMode == "nonspot" )
			{
				var near = new CGelMap();
				near.Create(image);
				int m = pGel.GetNonSpotMargin();
				foreach( CSpot spot in pGel.GetSpotsInGel() )
					foreach( CChord c in spot.m_BinaryImage.m_SpotChords )
						for( int dy = -m; dy <= m; dy++ )
							near.DrawChord(c.m_StartPoint.x - m, c.m_StartPoint.y + dy, c.m_ChordLength + 2 * m, 255);
				points = pGel.GetSpotDetectParams().GetAOIPoints(image.right, image.bottom).Where(p => near.GetAt(p.x, p.y) == 0);
			}
			else
			{
				return 0;
			}
			long sum = 0, n = 0;
			foreach( CPoint p in points )
			{
				sum += pTiff.GetPixel(p.x, p.y);
				n++;
			}
			return n > 0 ? (int)Math.Round((double)sum / n) : 0;
		}
	}
}
