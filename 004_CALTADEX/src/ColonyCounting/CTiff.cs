using System;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Work;

namespace CALTADEX.ColonyCounting
{
	/// <summary>
	/// The gel image as the colony engine reads it: one page through a named pixel interpreter,
	/// so that colonies are high values.
	/// </summary>
	public class CTiff
	{
		private readonly Page m_pPage;
		private readonly Func<Page, int, int, int> m_pInterp;

		private CTiff( Page pPage, Func<Page, int, int, int> pInterp )
		{
			m_pPage = pPage;
			m_pInterp = pInterp;
		}

		public static CTiff AdaptTiff( Image image, int page, string interp )
		{
			Page p = image.page[page];
			return new CTiff(p, PixelInterp.pixelInterpNamed(interp, p.greyUpperBound));
		}

		public int GetImageWidth( ) { return m_pPage.width; }

		public int GetImageHeight( ) { return m_pPage.height; }

		public int GetMaxValue( ) { return m_pPage.greyUpperBound; }

		public int GetPixel( int x, int y ) { return m_pInterp(m_pPage, x, y); }
	}
}
