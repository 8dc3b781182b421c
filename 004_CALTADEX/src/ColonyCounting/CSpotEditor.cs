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
			var line = new ImageLib.Work.MeasureShape { points = new[] { new f.vec2(a.x, a.y), new f.vec2(b.x, b.y) } };
			foreach( f.vec2i p in ImageLib.Work.ShapeGeometry.rasterizeLine(line).points )
				pMap.SetAt(p.x, p.y, 0);
		}
	}
}
