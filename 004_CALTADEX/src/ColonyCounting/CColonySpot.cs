using System.Collections.Generic;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// A colony: a spot with the intensities of its pixels and the background under it.
	/// </summary>
	public class CColonySpot : CSpot
	{
		private double m_SumIntensity;
		private int m_RawBackgroundLevel;

		public CColonySpot( List<CChord> chords, CTiff pTiff ) : base( chords )
		{
			foreach( CChord c in chords )
				for( int i = 0; i < c.m_ChordLength; i++ )
					m_SumIntensity += pTiff.GetPixel(c.m_StartPoint.x + i, c.m_StartPoint.y);
		}

		public void SetRawBackgroundLevel( int level ) { m_RawBackgroundLevel = level; }

		/// <summary>Background level per pixel.</summary>
		public int GetRawBackgroundLevel( ) { return m_RawBackgroundLevel; }

		/// <summary>Background under the whole colony: level times area.</summary>
		public double GetTotalBackground( ) { return m_RawBackgroundLevel * m_Area; }

		public double GetAverageIntensity( ) { return m_SumIntensity / m_Area; }

		/// <summary>Sum of the pixel values less the background under the colony.</summary>
		public double GetVolume( ) { return m_SumIntensity - GetTotalBackground(); }
	}
}
