namespace CALTADEX.ImageServer {

/// <summary>
/// Grey-value histograms of a slice: counts per grey value (through the slice's PixelInterp),
/// rebinning of a range into buckets, and automatic display levels.
/// </summary>
public static class Histogram {
	/// <summary>Fraction of the pixels that autoLevels leaves out at each end.</summary>
	const double clip = 0.001 ;

	/// <summary>counts[v] is the number of pixels of the slice's page whose grey value is v (0..greyUpperBound).</summary>
	public static long[] histogramCounts (ImageLib.Image image,ImageLib.Work.ImageSlice slice) {
		ImageLib.Page p = image.page[slice.page] ;
		var interp = ImageLib.Work.PixelInterp.pixelInterpNamed(slice.intensity,p.greyUpperBound) ;
		long[] counts = new long[p.greyUpperBound+1] ;
		for (int y=0;y<p.height;++y)
			for (int x=0;x<p.width;++x)
				++counts[interp(p,x,y)] ;
		return counts ;
	}

	/// <summary>
	/// Sums the counts of the grey values roi[0]..roi[1] (whole range without roi) into buckets of
	/// equal width: value v goes to bucket (v-lo)*buckets/(hi-lo+1).
	/// </summary>
	public static long[] histogram (long[] counts,int buckets,int[] roi) {
		int lo = roi != null && roi.Length >= 2 ? System.Math.Max(0,roi[0]) : 0 ;
		int hi = roi != null && roi.Length >= 2 ? System.Math.Min(counts.Length-1,roi[1]) : counts.Length-1 ;
		long[] result = new long[buckets] ;
		for (int v=lo;v<=hi;++v)
			result[(long)(v-lo)*buckets/(hi-lo+1)] += counts[v] ;
		return result ;
	}

	/// <summary>The grey range that holds all but the darkest and brightest 0.1% of the pixels.</summary>
	public static ImageLib.range_t autoLevels (long[] counts) {
		long total = 0 ;
		foreach (long c in counts) total += c ;
		double cut = total * clip ;
		int lo = 0, hi = counts.Length-1 ;
		for (long sum = counts[lo];sum <= cut && lo < hi;sum += counts[++lo]) ;
		for (long sum = counts[hi];sum <= cut && hi > lo;sum += counts[--hi]) ;
		return new ImageLib.range_t(lo,hi) ;
	}
}

} // ns
