namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Manual edits of the spot map.
	/// </summary>
	public static class CSpotEditor
	{
		/// <summary>
		/// Clears the pixels of the line from a to b (Bresenham). The map is labelled with
		/// 4-connectivity, so this 8-connected line of cleared pixels cuts a spot it crosses in two.
		/// </summary>
		public static void drawSplitLine( CGelMap pMap, CPoint a, CPoint b )
		{
			int dx = System.Math.Abs(b.x - a.x), dy = -System.Math.Abs(b.y - a.y);
			int sx = a.x < b.x ? 1 : -1, sy = a.y < b.y ? 1 : -1;
			int err = dx + dy, x = a.x, y = a.y;
			while( true )
			{
				pMap.SetAt(x, y, 0);
				if( x == b.x && y == b.y )
					break;
				int e2 = 2 * err;
				if( e2 >= dy ) { err += dy; x += sx; }
				if( e2 <= dx ) { err += dx; y += sy; }
			}
		}
	}
}
