using System.Linq;
using CALTADEX.JSONBody;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// A gel of colonies: detection into the spot map, measuring of the map, background settings.
	/// </summary>
	public class CColonyGel : CGel
	{
		private string m_BackgroundMode = "none";
		private int m_NonSpotMargin;
		private CRect? m_ManualBackgroundRect;

		public CColonyGel( CTiff pTiff ) : base( pTiff ){}

		/// <summary>
		/// Takes the detect parameters and the background settings of a request. The codes of
		/// backgroundMethod: 1 = the pixels of the area
		/// of interest farther than nonSpotMargin from every colony, 2 = the manual rectangle,
		/// anything else = no background.
		/// </summary>
		public void applySettings( DetectColonyParamsBody detectParams, ColonyBackground background )
		{
			SetSpotDetectParams(CSpotDetectParams.fromJSON(detectParams));
			m_BackgroundMode = background.backgroundMethod switch { 1 => "nonspot", 2 => "manual", _ => "none" };
			m_NonSpotMargin = background.nonSpotMargin;
			m_ManualBackgroundRect = background.manualBackgroundRect is f.recti r ? CRect.r(r.x, r.y, r.x + r.w, r.y + r.h) : null;
		}

		public int GetNonSpotMargin( ) { return m_NonSpotMargin; }

		public CRect? GetManualBackgroundRect( ) { return m_ManualBackgroundRect; }

		/// <summary>
		/// Marks the colonies found in the image into m_pUnmeasuredGelMap.
		/// </summary>
		public bool DetectSpots( )
		{
			return new CAnalysisObject(this).DetectSpots();
		}

		/// <summary>
		/// Labels the spot map into colonies, measures them and sets the background under them.
		/// </summary>
		public void MeasureSpots( )
		{
			m_SpotList = m_pUnmeasuredGelMap.GetConnectedChords().Select(c => (CSpot)new CColonySpot(c, m_pTiff)).ToList();
			int level = new CAnalysisObject(this).ComputeBackgroundForSpots(m_BackgroundMode);
			foreach( CColonySpot spot in m_SpotList )
				spot.SetRawBackgroundLevel(level);
		}

		public SensitivityGuess GuessSensitivity( )
		{
			return new CSpotDetectionObject().GuessSensitivity(this, GetSpotDetectParams());
		}
	}
}
