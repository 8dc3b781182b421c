namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// A horizontal run of spot pixels: m_ChordLength pixels to the right of m_StartPoint.
	/// </summary>
	public class CChord
	{
		public CPoint m_StartPoint;
		public int m_ChordLength;

		public CChord( int x, int y, int length )
		{
			m_StartPoint = CPoint.pt(x, y);
			m_ChordLength = length;
		}
	}
}
