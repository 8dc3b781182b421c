using System.Collections.Generic;
using System.Linq;
using CALTADEX.JSONBody;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Colony detection parameters:
	/// m_OperatorSize: width in pixels of the smoothing (box mean) operator, 0 or 1 for none;
	/// m_BackgroundFactor: percent of the area of interest's median level taken as the base level;
	/// m_Sensitivity: 0..100, the threshold falls from the brightest level (0) to the base (100);
	/// m_NoiseFactor: colonies must also stand this many noise deviations above the base;
	/// m_SplitLevel: erosion depth used to split touching colonies, 0 for none;
	/// m_MinArea: smaller colonies (in pixels) are dropped.
	/// m_AOIShape "ellipse" or "circle" takes the ellipse inscribed in m_AOI, anything else the
	/// rectangle; an empty m_AOI means the whole image (as /render takes an empty rectangle).
	/// </summary>
	public class CSpotDetectParams
	{
		public CRect m_AOI;
		public string m_AOIShape;
		public int m_BackgroundFactor;
		public int m_MinArea;
		public int m_NoiseFactor;
		public int m_OperatorSize;
		public int m_Sensitivity;
		public int m_SplitLevel;

		public static CSpotDetectParams fromJSON( DetectColonyParamsBody body )
		{
			f.recti a = body.areaOfInterest;
			return new CSpotDetectParams
			{
				m_AOI = CRect.r(a.x, a.y, a.x + a.w, a.y + a.h),
				m_AOIShape = body.aoiShape,
				m_BackgroundFactor = body.backgroundFactor,
				m_MinArea = body.minArea,
				m_NoiseFactor = body.noiseFactor,
				m_OperatorSize = body.operatorSize,
				m_Sensitivity = body.sensitivity,
				m_SplitLevel = body.splitLevel,
			};
		}

		public bool IsValid( )
		{
			return m_Sensitivity >= 0 && m_Sensitivity <= 100 && m_BackgroundFactor >= 0 && m_MinArea >= 0
				&& m_NoiseFactor >= 0 && m_OperatorSize >= 0 && m_SplitLevel >= 0;
		}

		/// <summary>
		/// The area of interest's rectangle, clipped to an image of width x height.
		/// </summary>
		public CRect GetAOIRect( int width, int height )
		{
			CRect image = CRect.r(0, 0, width, height);
			return m_AOI.IsRectEmpty() ? image : m_AOI.Intersect(image);
		}

		/// <summary>
		/// The pixels of the area of interest in an image of width x height.
		/// </summary>
		public IEnumerable<CPoint> GetAOIPoints( int width, int height )
		{
			CRect rc = GetAOIRect(width, height);
			if( m_AOI.IsRectEmpty() || (m_AOIShape != "ellipse" && m_AOIShape != "circle") )
				return rc.Points();
			double cx = (m_AOI.left + m_AOI.right - 1) / 2.0, cy = (m_AOI.top + m_AOI.bottom - 1) / 2.0;
			double rx = m_AOI.Width() / 2.0, ry = m_AOI.Height() / 2.0;
			return rc.Points().Where(p => (p.x - cx) * (p.x - cx) / (rx * rx) + (p.y - cy) * (p.y - cy) / (ry * ry) <= 1);
		}
	}
}
