namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Integer pixel position (x to the right, y down).
	/// </summary>
	public struct CPoint
	{
		public int x;
		public int y;

		public static CPoint pt( int x, int y )
		{
			return new CPoint { x = x, y = y };
		}
	}
}
