namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Base of the spot detection objects: marks the spots of pGel into its spot map.
	/// </summary>
	public abstract class CSpotDetectionObjectBase
	{
		public abstract bool DetectSpots( CGel pGel, CSpotDetectParams pParams );
	}
}
