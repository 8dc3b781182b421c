using System;
using System.Collections.Generic;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// A spot of a gel: its pixels and the measures of its shape.
	/// </summary>
	public class CSpot
	{
		public CBinaryImage m_BinaryImage;
		public double m_Area;
		/// <summary>4*pi*area/perimeter^2, at most 1 (a single pixel counts as round).</summary>
		public double m_Circularity;
		protected CPoint m_Coord;

		public CSpot( List<CChord> chords )
		{
			m_BinaryImage = new CBinaryImage(chords);
			double sx = 0, sy = 0;
			foreach( CChord c in chords )
			{
				m_Area += c.m_ChordLength;
				sx += c.m_ChordLength * (c.m_StartPoint.x + (c.m_ChordLength - 1) / 2.0);
				sy += c.m_ChordLength * (double)c.m_StartPoint.y;
			}
			m_Coord = CPoint.pt((int)Math.Round(sx / m_Area), (int)Math.Round(sy / m_Area));
			double perimeter = m_BinaryImage.GetPerimeter();
			m_Circularity = perimeter > 0 ? Math.Min(1, 4 * Math.PI * m_Area / (perimeter * perimeter)) : 1;
		}

		/// <summary>
		/// The centre of the spot (centroid of its pixels, rounded).
		/// </summary>
		public CPoint GetCoord( ) { return m_Coord; }
	}
}
