using CALTADEX;
using CALTADEX.f;
using CALTADEX.ColonyCounting;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Derived class which defines analysis objects for colonies.
	/// </summary>
	public class CAnalysisObject : CAnalysisObjectBase
	{
		/// <summary>
		/// Analysis object for colony gels; pGel becomes the owner gel.
		/// </summary>
		public CAnalysisObject( CColonyGel pGel ) : base( pGel ){}

		public CSpotDetectParams GetColonyDetectParams( )
		{
            return m_pOwnerGel.GetSpotDetectParams();
		}

		/// <summary>
		/// Returns the raw background for spots on the owner gel, using the mode named by
		/// BackgroundMode.
		/// </summary>
		public int ComputeBackgroundForSpots( string BackgroundMode )
		{						
			return CBackgroundSubtractionObject.ComputeRawBackgroundForSpots(GetOwnerGel(),BackgroundMode);
		}

		/// <summary>
		/// Return the owner gel, casted to a colonygel.
		/// </summary>
		protected CColonyGel GetOwnerGel( )
		{
		    // The cast throws if the owner gel is not a CColonyGel.
		    return (CColonyGel)m_pOwnerGel;
		}

		/// <summary>
		/// Colony analysis uses the colony-specific spot detection object.
		/// </summary>
		protected override void CreateSpotDetectionObject( out CSpotDetectionObjectBase pObj )
		{
			pObj = new CSpotDetectionObject();
		}

		/// <summary>
		/// Spot detection goes ahead only when there is an owner gel and its detect parameters
		/// exist and pass IsValid.
		/// </summary>
		protected override bool PreDetectSpots( )
		{
			//
			// Verify colony pointer.
			//
			if( m_pOwnerGel == null )
				return false;
			//
			// Get detect params.
			//
			CSpotDetectParams pParams = GetColonyDetectParams();
			if( pParams == null )
				return false;
			//
			// Check for validity of detect params.
			//
			if( ! pParams.IsValid() )
				return false;
			return true;
		}

		/// <summary>
		/// Nothing needs to happen after colony spot detection.
		/// </summary>
		protected override void PostDetectSpots( bool bRet )
		{
		}
	}
}
