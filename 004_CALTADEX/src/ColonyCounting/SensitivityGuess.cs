namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Answer of /estimatecolonydetectsensitivity: the suggested sensitivity (0..100) and the pixel
	/// level it puts the detection threshold at.
	/// </summary>
	public class SensitivityGuess
	{
		public int sensitivity { get; set; }
		public int threshold { get; set; }
	}
}
