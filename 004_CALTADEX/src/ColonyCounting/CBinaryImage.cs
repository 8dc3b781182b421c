using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// The pixels of one spot: its chords and its outline as a chain code.
	/// The outline alphabet: Freeman directions as the
	/// digits '0'..'7', 0 = +x, counting counter-clockwise as seen on screen (1 = +x-y, 2 = -y,
	/// 4 = -x, 6 = +y), starting at m_VectorStart, the spot's first pixel (topmost, then leftmost).
	/// </summary>
	public class CBinaryImage
	{
		private static readonly int[] s_dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
		private static readonly int[] s_dy = { 0, -1, -1, -1, 0, 1, 1, 1 };

		public CPoint m_VectorStart;
		public string m_SpotVectors;
		public List<CChord> m_SpotChords;

		public CBinaryImage( List<CChord> chords )
		{
			m_SpotChords = chords;
			m_VectorStart = chords[0].m_StartPoint;
			m_SpotVectors = TraceOutline();
		}

		/// <summary>
		/// Outline length: 1 for each straight step, sqrt(2) for each diagonal one.
		/// </summary>
		public double GetPerimeter( )
		{
			int diagonal = m_SpotVectors.Count(c => (c - '0') % 2 == 1);
			return m_SpotVectors.Length - diagonal + diagonal * Math.Sqrt(2);
		}

		/// <summary>
		/// Inner boundary tracing: from the last step d, search the neighbours counter-clockwise
		/// from d+7 (d even) or d+6 (d odd); stop when the first step comes round again.
		/// </summary>
		private string TraceOutline( )
		{
			var pixels = new HashSet<(int, int)>();
			foreach( CChord c in m_SpotChords )
				for( int i = 0; i < c.m_ChordLength; i++ )
					pixels.Add((c.m_StartPoint.x + i, c.m_StartPoint.y));

			var code = new StringBuilder();
			int x = m_VectorStart.x, y = m_VectorStart.y, d = 7;
			while( true )
			{
				int start = d % 2 == 0 ? (d + 7) % 8 : (d + 6) % 8, next = -1;
				for( int k = 0; k < 8 && next < 0; k++ )
					if( pixels.Contains((x + s_dx[(start + k) % 8], y + s_dy[(start + k) % 8])) )
						next = (start + k) % 8;
				if( next < 0 )
					break; // a single pixel has no outline steps
				if( x == m_VectorStart.x && y == m_VectorStart.y && code.Length > 0 && next == code[0] - '0' )
					break;
				code.Append((char)('0' + next));
				x += s_dx[next];
				y += s_dy[next];
				d = next;
			}
			return code.ToString();
		}
	}
}
