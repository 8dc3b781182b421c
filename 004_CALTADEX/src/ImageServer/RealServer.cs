/*
 * Each instance holds one opened image and serves rendering, histograms, measurements, edits and
 * saving against it. load must run first: it opens the file, tags chunked pages with their chunk
 * count and builds the starting slices. Histogram counts are cached per page and intensity, and
 * the cache is cleared on load and after editImage, the two places where pixels change. The colony
 * methods each build a new gel from the image, apply the request's settings, draw any supplied
 * chords into its unmeasured map, measure, and project the spots into result objects.
 */
using System.Linq;

namespace CALTADEX.ImageServer {

public class RealServer {
	public string path { get; private set; }

	public ImageLib.Image image { get; private set; }
	/// <summary>
	/// histogramCounts searches this list linearly. Entries match on intensity and page only.
	/// </summary>
	private readonly System.Collections.Generic.List<System.Tuple<ImageLib.Work.ImageSlice,long[]>> _histogramCache = new System.Collections.Generic.List<System.Tuple<ImageLib.Work.ImageSlice, long[]>> ();

	public async System.Threading.Tasks.Task<ImageLib.Work.ImageSlice[]> load (string path) {
		this.path = path;
		image = await ImageLib.GeneralIO.open(path);
		_histogramCache.Clear();

		// add chunk count to chunked pages
		foreach (var p in image.page) {
			// Chunked pages get no histogram at load; their chunk count goes into metadata
			// instead.
			if (p.pixels is ImageLib.ChunkedPixelBuffer c)
				p.metadata.Add("chunkedimage",c.nchunks);
		}

		// A single-page TIFF with several samples per pixel gets one slice per sample: red for
		// sample 0, green for 1 and blue for every later index, so a four-sample page gets two
		// blue slices. Any other image gets one default slice per page. Auto-levels are computed
		// only for pages that are not chunked.
		return ImageLib.Work.ImageSlice.assignFluorColors((image.type == "TIFF" && image.page.Length == 1 && image.page[0].samplesPerPixel > 1)
			? Enumerable.Range(0,image.page[0].samplesPerPixel).Select((i) => { var slice = ImageLib.Work.ImageSlice.defaultSlice(image.page[0],0) ; slice.intensity = i == 0 ? ImageLib.Work.PixelInterp.rgbToGreySelectRed : i == 1 ? ImageLib.Work.PixelInterp.rgbToGreySelectGreen : ImageLib.Work.PixelInterp.rgbToGreySelectBlue ; if (image.page[0].pixels is not ImageLib.ChunkedPixelBuffer) { slice.histo = Histogram.autoLevels(histogramCounts(slice)) ; } return slice ; }).ToArray()
			: image.page.Select((p,i) => { ImageLib.Work.ImageSlice sl = ImageLib.Work.ImageSlice.defaultSlice(p,i) ; if (p.pixels is not ImageLib.ChunkedPixelBuffer) { sl.histo = Histogram.autoLevels(histogramCounts(sl)) ; } return sl ; }).ToArray()
			) ;
	}

	public byte[] render (ImageLib.Work.ImageSlice[] slices,f.recti srcRect,uint outWidth,string? saturationColor) {
		// The rendered bytes are encoded as a PNG outWidth pixels wide, and the PNG's bytes are
		// returned.
		byte[] d = ImageLib.Work.Render.render(image,slices,srcRect,outWidth,saturationColor) ;

		// convert to .png
		System.IO.MemoryStream str = new (); ImageLib.PNG.IO.writePNG(str,d,outWidth);
		return str.ToArray();
	}

	/// <summary>
	/// On a hit, the cached array itself is returned, so every caller shares it. On a miss, counts
	/// are computed for the slice and stored.
	/// </summary>
	long[] histogramCounts (ImageLib.Work.ImageSlice slice) {
		foreach (var c in _histogramCache) {
			// assume that if intensity and page is the same, slices are identical
			if (c.Item1.intensity == slice.intensity && c.Item1.page == slice.page) {
				return c.Item2;
			}
		}

		var v = Histogram.histogramCounts(image,slice);

		_histogramCache.Add(new (slice,v));

		return v;
	}

	public long[] histogram (ImageLib.Work.ImageSlice slice,int buckets,int[] roi) { return Histogram.histogram(histogramCounts(slice),buckets,roi) ; }
	public ImageLib.range_t autoHistogram (ImageLib.Work.ImageSlice slice) { return Histogram.autoLevels(histogramCounts(slice)) ; }

	public double[] intensity (ImageLib.Work.ImageSlice[] slices,int x,int y) { return ImageLib.Work.Measure.intensity(image,slices,x,y); }
	/// <summary>
	/// grey is cast to ushort, so values outside 0..65535 wrap; for example, 65536 reads as 0.
	/// </summary>
	public double[] intensity (ImageLib.Work.ImageSlice[] slices,int grey) { return slices.Select(s => image.page[s.page].intensity((ushort)grey)).ToArray(); }

	public object[][] measure (ImageLib.Work.ImageSlice[] slices,ImageLib.Work.BackgroundProps[] bg,ImageLib.Work.MeasureShape[] shapes) { return ImageLib.Work.Measure.measure(image,slices,bg,shapes); }
	public System.Collections.Generic.IEnumerable<object> autoTrace (ImageLib.Work.ImageSlice slice,int x,int y,int threshold,int bounds) { return ImageLib.Work.Measure.autoTrace(image,slice,x,y,threshold,bounds).Select(a => (object)a) ; }

	/// <summary>
	/// A page index out of range falls back to 0..greyUpperBound of page 0, so at least one page is
	/// needed.
	/// </summary>
	public ImageLib.range_t optimalRange (int page) { return page >= 0 && page < image.page.Length ? ImageLib.Work.ImageSlice.autoRange(image.page[page]) : new () { lo = 0,hi = image.page[0].greyUpperBound } ; }

	public byte[] lineCutout (ImageLib.Work.ImageSlice slice,f.vec2[] points,uint width) {
		ImageLib.Work.LineCutout cutout = ImageLib.Work.Render.renderLineCutout(image,slice,points,width);
		System.IO.MemoryStream str = new () ; ImageLib.PNG.IO.writePNG(str,cutout.pixels,cutout.w) ;
		return str.ToArray();
	}

	/// <summary>
	/// x and y come from the spot's start vector, and visited is always 1.
	/// </summary>
	static object chordsForSpot (ColonyCounting.CColonySpot x) => new { x=x.m_BinaryImage.m_VectorStart.x, y=x.m_BinaryImage.m_VectorStart.y, inner=x.m_BinaryImage.m_SpotVectors, chords=x.m_BinaryImage.m_SpotChords.Select((ColonyCounting.CChord c) => new { x=c.m_StartPoint.x, y=c.m_StartPoint.y, width=c.m_ChordLength, visited=1 }) };

	/// <summary>
	/// Steps run in this order: settings, DetectSpots, then MeasureSpots. The result is a lazy LINQ
	/// projection, so chordsForSpot runs only when the caller enumerates it.
	/// </summary>
	public System.Collections.Generic.IEnumerable<object> detectColonies (JSONBody.DetectColonyBody det) {
		ColonyCounting.CTiff t = ColonyCounting.CTiff.AdaptTiff(image,det.slice.page,det.slice.intensity);
		ColonyCounting.CColonyGel m = new (t);

		m.applySettings(det.detectParams,det.backgroundSubtract);
		m.DetectSpots();
		m.MeasureSpots();

		return m.GetSpotsInGel().Select(x => (ColonyCounting.CColonySpot)x).Select(chordsForSpot);
	}

	public ColonyCounting.SensitivityGuess estimateColonyCountingSensitivity (string intensityProcessor,int page,ColonyCounting.CSpotDetectParams par) {
		ColonyCounting.CTiff t = ColonyCounting.CTiff.AdaptTiff(image,page,intensityProcessor);
		ColonyCounting.CColonyGel m = new (t);

		// Only detection parameters are set here, with no background settings, before the guess.
		m.SetSpotDetectParams(par);

		return m.GuessSensitivity();
	}

	public System.Collections.Generic.IEnumerable<ColonyCounting.ColonyMeasurement> measureColonies (JSONBody.MeasureColonyBody mp) {
		ColonyCounting.CTiff t = ColonyCounting.CTiff.AdaptTiff(image,mp.slice.page,mp.slice.intensity);
		ColonyCounting.CColonyGel ge = new (t);

		// transfer chords
		ge.m_pUnmeasuredGelMap.Create(ColonyCounting.CRect.r(0,0,t.GetImageWidth(),t.GetImageHeight())) ;

		// The map is sized to the whole image before any chord is drawn. Every spot's chords go
		// into this one map, and MeasureSpots runs on it without DetectSpots.
		ge.applySettings(mp.detectParams,mp.backgroundSubtract);

		foreach (var spotChords in mp.spots)
			foreach (var chord in spotChords)
				ge.m_pUnmeasuredGelMap.DrawChord(chord.x,chord.y,chord.w,255) ;

		ge.MeasureSpots();

		// area is truncated to int, and x and y come from GetCoord.
		return ge.GetSpotsInGel().Select(r => (ColonyCounting.CColonySpot)r).Select((ColonyCounting.CColonySpot s) => new ColonyCounting.ColonyMeasurement {
			area = (int)s.m_Area, background = s.GetTotalBackground(), backgroundLevel = s.GetRawBackgroundLevel(), circularity = s.m_Circularity,
			mean = s.GetAverageIntensity(), volume = s.GetVolume(), x = s.GetCoord().x, y = s.GetCoord().y,
		});
	}

	public System.Collections.Generic.IEnumerable<object> processColonies (JSONBody.ProcessColonyBody mp) {
		// This body has no slice, so page 0 and the "zero-signal" intensity are always used.
		ColonyCounting.CTiff t = ColonyCounting.CTiff.AdaptTiff(image,0,"zero-signal");
		ColonyCounting.CColonyGel ge = new (t);

		// transfer chords
		ge.m_pUnmeasuredGelMap.Create(ColonyCounting.CRect.r(0,0,t.GetImageWidth(),t.GetImageHeight())) ;

		ge.applySettings(mp.detectParams,mp.backgroundSubtract);

		foreach (var chord in mp.chords)
			ge.m_pUnmeasuredGelMap.DrawChord(chord.x,chord.y,chord.w,255) ;

		ge.MeasureSpots();

		return ge.GetSpotsInGel().Select(x => (ColonyCounting.CColonySpot)x).Select(chordsForSpot);
	}

	public System.Collections.Generic.IEnumerable<object> splitColonies (JSONBody.SplitColonyBody mp) {
		ColonyCounting.CTiff t = ColonyCounting.CTiff.AdaptTiff(image,0,"zero-signal");
		ColonyCounting.CColonyGel ge = new (t);

		// transfer chords
		ge.m_pUnmeasuredGelMap.Create(ColonyCounting.CRect.r(0,0,t.GetImageWidth(),t.GetImageHeight())) ;

		ge.applySettings(mp.detectParams,mp.backgroundSubtract);

		foreach (var chord in mp.chords)
			ge.m_pUnmeasuredGelMap.DrawChord(chord.x,chord.y,chord.w,255) ;

		// draw split line
		ColonyCounting.CSpotEditor.drawSplitLine(ge.m_pUnmeasuredGelMap,ColonyCounting.CPoint.pt((int)mp.splitA.x,(int)mp.splitA.y),ColonyCounting.CPoint.pt((int)mp.splitB.x,(int)mp.splitB.y));
		// The split points are truncated to int, and the line is drawn before MeasureSpots runs.
		ge.MeasureSpots();

		return ge.GetSpotsInGel().Select(x => (ColonyCounting.CColonySpot)x).Select(chordsForSpot);
	}

	/// <summary>
	/// Cached counts describe the pixels before the edit, so the cache must be cleared.
	/// </summary>
	public void editImage (ImageLib.EditInstruction edit) { ImageLib.Edit.apply(image,edit); _histogramCache.Clear(); }

	public async System.Threading.Tasks.Task write (JSONBody.WriteImageBody ed) {
		string outputPath = ed.path ;

		// if extension is .ds
		if (ed.path.ToLower().EndsWith(".ds")) {
			// The .ds file is deleted and every listed file gets a ".backup" suffix. Output goes
			// to the .ds path plus ".gel" if any listed file is a .gel, otherwise ".tif"; for
			// example, "scan.ds" becomes "scan.ds.tif".
			string[] files = await ImageLib.DS.IO.DSContents(ed.path);

			System.IO.File.Delete(ed.path);
			foreach (string file in files)
				System.IO.File.Move(file,file+".backup"); // backup
			string newExt = files.Any(f=>f.ToLower().EndsWith(".gel")) ? ".gel" : ".tif" ;
			outputPath = ed.path + newExt ;
		} else if (!outputPath.ToLower().EndsWith(".gel") && !outputPath.ToLower().EndsWith(".tif")) {
			if (System.IO.File.Exists(outputPath)) System.IO.File.Move(outputPath,outputPath+".backup"); // backup; a second save finds it moved already
			// For example, "scan.png" is moved to "scan.png.backup" and the image is saved as
			// "scan.png.tif". Paths ending in .gel or .tif are used as given. Every output, .gel
			// included, is written by the TIFF writer.
			outputPath += ".tif" ;
		}

		// save modifications
		await ImageLib.TIFF.IO.write(image,outputPath);
	}
}

} // ns
