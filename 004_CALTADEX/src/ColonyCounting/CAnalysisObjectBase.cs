namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Base of the analysis objects: spot detection runs PreDetectSpots, then the detection object
	/// that CreateSpotDetectionObject makes, then PostDetectSpots.
	/// </summary>
	public abstract class CAnalysisObjectBase
	{
		protected CGel m_pOwnerGel;

		protected CAnalysisObjectBase( CGel pGel )
		{
			m_pOwnerGel = pGel;
		}

		public bool DetectSpots( )
		{
			if( ! PreDetectSpots() )
				return false;
			CreateSpotDetectionObject(out CSpotDetectionObjectBase pObj);
			bool bRet = pObj.DetectSpots(m_pOwnerGel, m_pOwnerGel.GetSpotDetectParams());
			PostDetectSpots(bRet);
			return bRet;
		}

		protected abstract void CreateSpotDetectionObject( out CSpotDetectionObjectBase pObj );

		protected abstract bool PreDetectSpots( );

		protected abstract void PostDetectSpots( bool bRet );
	}
}
