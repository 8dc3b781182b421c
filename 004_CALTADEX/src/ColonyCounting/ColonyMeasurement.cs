namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// One measured colony, as /measurecolonies returns it.
	/// </summary>
	public class ColonyMeasurement
	{
		public int area { get; set; }
		public double background { get; set; }
		public int backgroundLevel { get; set; }
		public double circularity { get; set; }
		public double mean { get; set; }
		public double volume { get; set; }
		public int x { get; set; }
		public int y { get; set; }
	}
}
