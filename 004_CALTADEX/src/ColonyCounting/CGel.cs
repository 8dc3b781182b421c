using System.Collections.Generic;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Base gel: the image, the detect parameters, the spot map and the spots measured from it.
	/// </summary>
	public class CGel
	{
		/// <summary>Spot map: nonzero pixels belong to spots; measuring labels it into spots.</summary>
		public CGelMap m_pUnmeasuredGelMap = new CGelMap();
		protected CTiff m_pTiff;
		protected CSpotDetectParams m_pSpotDetectParams;
		protected List<CSpot> m_SpotList = new List<CSpot>();

		public CGel( CTiff pTiff )
		{
			m_pTiff = pTiff;
		}

		public CTiff GetTiff( ) { return m_pTiff; }

		public CSpotDetectParams GetSpotDetectParams( ) { return m_pSpotDetectParams; }

		public void SetSpotDetectParams( CSpotDetectParams pParams ) { m_pSpotDetectParams = pParams; }

		public IEnumerable<CSpot> GetSpotsInGel( ) { return m_SpotList; }
	}
}
