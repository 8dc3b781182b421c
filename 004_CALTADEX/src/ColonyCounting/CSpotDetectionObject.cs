using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Colony detection (see CSpotDetectParams): the area of
	/// interest is smoothed, thresholded between its base level and its brightest level, touching
	/// colonies are split and small ones dropped; what is left is marked 255 in the gel's spot map.
	/// </summary>
	public class CSpotDetectionObject : CSpotDetectionObjectBase
	{
		private CRect m_Rect;
		private int[] m_pSmooth;
		private List<CPoint> m_AOIPoints;
		private int m_BaseLevel;
		private int m_MaxLevel;
		private double m_Noise;

		public override bool DetectSpots( CGel pGel, CSpotDetectParams pParams )
		{
			CTiff pTiff = pGel.GetTiff();
			CGelMap pMap = pGel.m_pUnmeasuredGelMap;
			pMap.Create(CRect.r(0, 0, pTiff.GetImageWidth(), pTiff.GetImageHeight()));
			if( ! Prepare(pTiff, pParams) )
				return true;
			int threshold = Threshold(pParams, pParams.m_Sensitivity);
			foreach( CPoint p in m_AOIPoints )
				if( Smoothed(p) > threshold )
					pMap.SetAt(p.x, p.y, 255);
			if( pParams.m_SplitLevel > 0 )
				SplitTouching(pMap, m_Rect, pParams.m_SplitLevel);
			foreach( List<CChord> spot in pMap.GetConnectedChords() )
				if( spot.Sum(c => c.m_ChordLength) < pParams.m_MinArea )
					foreach( CChord c in spot )
						pMap.DrawChord(c.m_StartPoint.x, c.m_StartPoint.y, c.m_ChordLength, 0);
			return true;
		}

		/// <summary>
		/// The sensitivity that puts the threshold at the Otsu level of the smoothed area of
		/// interest (the level that best splits its pixels into two classes; the middle of the
		/// levels when several split them equally well).
		/// </summary>
		public SensitivityGuess GuessSensitivity( CGel pGel, CSpotDetectParams pParams )
		{
			CTiff pTiff = pGel.GetTiff();
			if( ! Prepare(pTiff, pParams) )
				return new SensitivityGuess { sensitivity = pParams.m_Sensitivity, threshold = 0 };
			var hist = new long[pTiff.GetMaxValue() + 1];
			foreach( CPoint p in m_AOIPoints )
				hist[Math.Clamp(Smoothed(p), 0, hist.Length - 1)]++;
			double sumAll = 0, sumBelow = 0, best = -1;
			for( int i = 0; i < hist.Length; i++ )
				sumAll += (double)i * hist[i];
			long total = m_AOIPoints.Count, below = 0;
			int otsu = 0, otsuEnd = 0;
			for( int i = 0; i < hist.Length; i++ )
			{
				below += hist[i];
				sumBelow += (double)i * hist[i];
				if( below == 0 || below == total )
					continue;
				double d = sumBelow / below - (sumAll - sumBelow) / (total - below);
				double between = (double)below * (total - below) * d * d;
				if( between > best )
				{
					best = between;
					otsu = otsuEnd = i;
				}
				else if( between == best )
					otsuEnd = i;
			}
			otsu = (otsu + otsuEnd) / 2;
			int sensitivity = m_MaxLevel > m_BaseLevel
				? Math.Clamp((int)Math.Round(100.0 * (m_MaxLevel - otsu) / (m_MaxLevel - m_BaseLevel)), 0, 100) : 0;
			return new SensitivityGuess { sensitivity = sensitivity, threshold = Threshold(pParams, sensitivity) };
		}

		/// <summary>
		/// Smooths the area of interest and takes its levels: the base (m_BackgroundFactor percent
		/// of the median), the brightest level and the noise (root mean square deviation of the
		/// pixels at or below the median). False when the area of interest holds no pixel.
		/// </summary>
		private bool Prepare( CTiff pTiff, CSpotDetectParams pParams )
		{
			m_Rect = pParams.GetAOIRect(pTiff.GetImageWidth(), pTiff.GetImageHeight());
			m_AOIPoints = pParams.GetAOIPoints(pTiff.GetImageWidth(), pTiff.GetImageHeight()).ToList();
			if( m_AOIPoints.Count == 0 )
				return false;
			m_pSmooth = Smooth(pTiff, m_Rect, pParams.m_OperatorSize / 2);
			int[] levels = m_AOIPoints.Select(Smoothed).OrderBy(v => v).ToArray();
			int median = levels[levels.Length / 2];
			m_BaseLevel = median * pParams.m_BackgroundFactor / 100;
			m_MaxLevel = levels[levels.Length - 1];
			m_Noise = Math.Sqrt(levels.TakeWhile(v => v <= median).Average(v => (double)(v - median) * (v - median)));
			return true;
		}

		private int Smoothed( CPoint p )
		{
			return m_pSmooth[(p.y - m_Rect.top) * m_Rect.Width() + p.x - m_Rect.left];
		}

		/// <summary>
		/// The level a colony pixel must exceed: from the brightest level (sensitivity 0) down to
		/// the base (100), and never below the base plus m_NoiseFactor noise deviations.
		/// </summary>
		private int Threshold( CSpotDetectParams pParams, int sensitivity )
		{
			return Math.Max(m_BaseLevel + (m_MaxLevel - m_BaseLevel) * (100 - sensitivity) / 100,
				m_BaseLevel + (int)Math.Ceiling(pParams.m_NoiseFactor * m_Noise));
		}

		/// <summary>
		/// Mean over the (2r+1)-square window around each pixel of rc (clipped to rc), by an
		/// integral image; indexed (y - rc.top) * rc.Width() + x - rc.left.
		/// </summary>
		private static int[] Smooth( CTiff pTiff, CRect rc, int r )
		{
			int w = rc.Width(), h = rc.Height();
			var sum = new long[(w + 1) * (h + 1)];
			for( int y = 0; y < h; y++ )
			{
				long row = 0;
				for( int x = 0; x < w; x++ )
				{
					row += pTiff.GetPixel(rc.left + x, rc.top + y);
					sum[(y + 1) * (w + 1) + x + 1] = sum[y * (w + 1) + x + 1] + row;
				}
			}
			var smooth = new int[w * h];
			for( int y = 0; y < h; y++ )
				for( int x = 0; x < w; x++ )
				{
					int x0 = Math.Max(0, x - r), x1 = Math.Min(w, x + r + 1), y0 = Math.Max(0, y - r), y1 = Math.Min(h, y + r + 1);
					long s = sum[y1 * (w + 1) + x1] - sum[y0 * (w + 1) + x1] - sum[y1 * (w + 1) + x0] + sum[y0 * (w + 1) + x0];
					smooth[y * w + x] = (int)Math.Round((double)s / ((x1 - x0) * (y1 - y0)));
				}
			return smooth;
		}

		/// <summary>
		/// Splits touching colonies: the marked pixels of rc are eroded level times (4-neighbourhood);
		/// the cores left grow back one ring at a time inside the marked pixels, and a pixel that two
		/// cores reach is cleared. A colony whose core vanished stays whole.
		/// </summary>
		private static void SplitTouching( CGelMap pMap, CRect rc, int level )
		{
			int w = rc.Width(), h = rc.Height();
			var core = new CGelMap();
			core.Create(rc);
			foreach( CPoint p in rc.Points() )
				core.SetAt(p.x, p.y, pMap.GetAt(p.x, p.y));
			for( int k = 0; k < level; k++ )
			{
				var eroded = new CGelMap();
				eroded.Create(rc);
				foreach( CPoint p in rc.Points() )
					if( core.GetAt(p.x, p.y) != 0 && core.GetAt(p.x - 1, p.y) != 0 && core.GetAt(p.x + 1, p.y) != 0
						&& core.GetAt(p.x, p.y - 1) != 0 && core.GetAt(p.x, p.y + 1) != 0 )
						eroded.SetAt(p.x, p.y, 255);
				core = eroded;
			}
			var label = new int[w * h];
			int n = 0;
			foreach( List<CChord> spot in core.GetConnectedChords() )
			{
				n++;
				foreach( CChord c in spot )
					for( int i = 0; i < c.m_ChordLength; i++ )
						label[(c.m_StartPoint.y - rc.top) * w + c.m_StartPoint.x + i - rc.left] = n;
			}
			IEnumerable<int> Neighbours( int i )
			{
				if( i % w > 0 ) yield return i - 1;
				if( i % w < w - 1 ) yield return i + 1;
				if( i >= w ) yield return i - w;
				if( i < w * (h - 1) ) yield return i + w;
			}
			var front = new List<int>();
			do
			{
				front.Clear();
				for( int i = 0; i < w * h; i++ )
					if( label[i] == 0 && pMap.GetAt(rc.left + i % w, rc.top + i / w) != 0 && Neighbours(i).Any(j => label[j] > 0) )
						front.Add(i);
				foreach( int i in front )
				{
					int a = 0;
					foreach( int j in Neighbours(i) )
						if( label[j] > 0 && a != -1 && label[j] != a )
							a = a == 0 ? label[j] : -1;
					label[i] = a;
				}
			} while( front.Count > 0 );
			for( int i = 0; i < w * h; i++ )
				if( label[i] == -1 )
					pMap.SetAt(rc.left + i % w, rc.top + i / w, 0);
		}
	}
}
