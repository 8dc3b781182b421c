using System.Collections.Generic;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// Byte map over the gel: a nonzero pixel belongs to a spot. Pixels outside the map's
	/// rectangle read as 0 and ignore writes.
	/// </summary>
	public class CGelMap
	{
		private CRect m_Rect;
		private byte[] m_pData = new byte[0];

		public void Create( CRect rect )
		{
			m_Rect = rect;
			m_pData = new byte[rect.IsRectEmpty() ? 0 : rect.Width() * rect.Height()];
		}

		public byte GetAt( int x, int y )
		{
			return m_Rect.PtInRect(x, y) ? m_pData[(y - m_Rect.top) * m_Rect.Width() + x - m_Rect.left] : (byte)0;
		}

		public void SetAt( int x, int y, byte value )
		{
			if( m_Rect.PtInRect(x, y) )
				m_pData[(y - m_Rect.top) * m_Rect.Width() + x - m_Rect.left] = value;
		}

		/// <summary>
		/// Sets length pixels from (x,y) to the right.
		/// </summary>
		public void DrawChord( int x, int y, int length, byte value )
		{
			for( int i = 0; i < length; i++ )
				SetAt(x + i, y, value);
		}

		/// <summary>
		/// Labels the map into 4-connected spots. Each spot is the list of its chords in row order;
		/// spots come in the order of their first pixel (row by row).
		/// </summary>
		public List<List<CChord>> GetConnectedChords( )
		{
			var chords = new List<CChord>();
			var parent = new List<int>();
			int prevFirst = 0, prevEnd = 0;
			for( int y = m_Rect.top; y < m_Rect.bottom; y++ )
			{
				int rowFirst = chords.Count;
				for( int x = m_Rect.left; x < m_Rect.right; x++ )
				{
					if( GetAt(x, y) == 0 )
						continue;
					int x0 = x;
					while( x < m_Rect.right && GetAt(x, y) != 0 )
						x++;
					int cur = chords.Count;
					chords.Add(new CChord(x0, y, x - x0));
					parent.Add(cur);
					// a chord of the row above that shares a column touches this one
					for( int j = prevFirst; j < prevEnd; j++ )
					{
						CChord above = chords[j];
						if( above.m_StartPoint.x < x && x0 < above.m_StartPoint.x + above.m_ChordLength )
							parent[Find(parent, j)] = Find(parent, cur);
					}
				}
				prevFirst = rowFirst;
				prevEnd = chords.Count;
			}
			var spots = new List<List<CChord>>();
			var spotOfRoot = new Dictionary<int, List<CChord>>();
			for( int i = 0; i < chords.Count; i++ )
			{
				int root = Find(parent, i);
				if( ! spotOfRoot.TryGetValue(root, out var spot) )
				{
					spot = spotOfRoot[root] = new List<CChord>();
					spots.Add(spot);
				}
				spot.Add(chords[i]);
			}
			return spots;
		}

		private static int Find( List<int> parent, int i )
		{
			while( parent[i] != i )
				i = parent[i] = parent[parent[i]];
			return i;
		}
	}
}
