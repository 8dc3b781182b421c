/*
 * Request body shapes. RealServer reads the colony bodies' slice, detectParams, backgroundSubtract
 * and chord lists, and the write body's path.
 */
namespace CALTADEX.JSONBody {
public class RenderBody {
	public f.recti r { get; set; }
	public ImageLib.Work.ImageSlice[] slice { get; set; }
	public uint outputWidth { get; set; }
	public string saturationColor { get; set; }
	public string fileOutput { get; set; }
}

public class MeasureBody {
	public ImageLib.Work.MeasureShape[] shapes { get; set; }
	public ImageLib.Work.ImageSlice[] slice { get; set; }
	public ImageLib.Work.BackgroundProps[] background { get; set; }
}

public class AutoTraceBody {
	public ImageLib.Work.ImageSlice slice { get; set; }
	public int x { get; set; }
	public int y { get; set; }
	public int threshold { get; set; }
	public int bounds { get; set; }
}


public class HistogramBody {
	public ImageLib.Work.ImageSlice slice { get;set; }
	public int buckets { get; set; }
	public int[] roi { get; set; }
}
public class IntensityRequestBody {
	public ImageLib.Work.ImageSlice[] slice { get; set; }
	public int? x { get; set; }
	public int? y { get; set; }
	/// <summary>
	/// These are nullable so a request can carry either a position (x, y) or a grey level, the two
	/// inputs that RealServer's intensity overloads take.
	/// </summary>
	public int? grey { get; set; }
}
public class LineCutoutBody {
	public ImageLib.Work.ImageSlice slice { get; set; }
	public uint width { get; set; }
	public f.vec2[] points { get; set; }
}


public class DetectColonyBody {
	public ImageLib.Work.ImageSlice slice { get; set; }
	public DetectColonyParamsBody detectParams { get; set; }
	public ColonyBackground backgroundSubtract { get; set; }
}

public class DetectColonyParamsBody {
	public f.recti areaOfInterest { get; set; }
	public int backgroundFactor { get; set; }
	public int minArea { get; set; }
	public int noiseFactor { get; set; }
	public int operatorSize { get; set; }
	public int sensitivity { get; set; }
	public int splitLevel { get; set; }
	public string aoiShape { get; set; }
}

public class MeasureColonyBody {
	public ImageLib.Work.ImageSlice slice { get; set; }
	public DetectColonyParamsBody detectParams { get; set; }
	public ColonyBackground backgroundSubtract { get; set; }
	/// <summary>
	/// There is one chord array per spot, and measureColonies draws every chord of every spot into
	/// one map.
	/// </summary>
	public SpotChord[][] spots { get; set; }
}

public class ProcessColonyBody {
	/// <summary>
	/// The chords come without a slice; processing always reads page 0.
	/// </summary>
	public SpotChord[] chords { get; set; }
	public DetectColonyParamsBody detectParams { get; set; }
	public ColonyBackground backgroundSubtract { get; set; }
}

public class SplitColonyBody {
	public SpotChord[] chords { get; set; }
	public DetectColonyParamsBody detectParams { get; set; }
	public ColonyBackground backgroundSubtract { get; set; }
	/// <summary>
	/// Both points are truncated to int to become the split line's end points.
	/// </summary>
	public f.vec2 splitA { get; set; }
	public f.vec2 splitB { get; set; }
}

public class SpotChord {
	public int x { get; set; }
	public int y { get; set; }
	/// <summary>
	/// Each chord is drawn through DrawChord(x, y, w, 255).
	/// </summary>
	public int w { get; set; }
}

public class ColonyBackground {
	public int backgroundMethod { get; set; }
	public int nonSpotMargin { get; set; }
	/// <summary>
	/// Passed with detectParams to applySettings in every colony method.
	/// </summary>
	public f.recti? manualBackgroundRect { get; set; }
}

public class WriteImageBody {
	/// <summary>
	/// The extension decides the handling in RealServer.write: ".ds", ".gel" or ".tif" as given, or
	/// ".tif" appended to anything else.
	/// </summary>
	public string path { get; set; }
}
}
