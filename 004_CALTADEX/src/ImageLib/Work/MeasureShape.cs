using CALTADEX.f;

namespace CALTADEX.ImageLib.Work
{
    /// <summary>
    /// A shape to measure. kind "line" (straight segments through points) and "curve" (a smooth
    /// curve through points) give profiles of curveWidth pixels; "rect" and "ellipse" (the box of
    /// the points) and "polygon" (any other kind) give areas.
    /// </summary>
    public class MeasureShape
    {
        public string kind { get; set; }
        public vec2[] points { get; set; }
        public int curveWidth { get; set; }
    }

    /// <summary>
    /// How Measure finds a slice's background: "shape-min/max/med/mean" (from the shapes listed in
    /// backgroundShape), "surface-min", "edge-average" (areas), "rolling-ball" (backgroundRadius),
    /// "rubber-band", "constant-value" (constantValue: a number or "profile-minimum") (profiles);
    /// anything else is no background.
    /// </summary>
    public class BackgroundProps
    {
        public string backgroundMethod { get; set; } = "";
        public int[] backgroundShape { get; set; }
        public int backgroundRadius { get; set; }
        public string constantValue { get; set; }
    }

    /// <summary>Profile along a line or curve; the arrays hold one value a point of curvePath.</summary>
    public class LineMeasurement
    {
        public int shapeRef { get; set; }
        public int length { get; set; }
        public int width { get; set; }
        public vec2i[] curvePath { get; set; }
        public recti curveBounds { get; set; }
        public short[] oob { get; set; }
        public double[] profileRaw { get; set; }
        public double[] profile { get; set; }
        public double[] volumeRaw { get; set; }
        public double[] volume { get; set; }
        public double[] bg { get; set; }
        public double bgMax { get; set; }
        public double bgSum { get; set; }
        public double volumeMax { get; set; }
        public double volumeSum { get; set; }
        public double volumeRawMax { get; set; }
        public double volumeRawSum { get; set; }
        public double profileMax { get; set; }
        public double profileSum { get; set; }
        public double profileRawMax { get; set; }
        public double profileRawSum { get; set; }
    }

    /// <summary>Sums over the pixels inside an area shape.</summary>
    public class AreaMeasurement
    {
        public int shapeRef { get; set; }
        public int area { get; set; }
        public bool oob { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double mean { get; set; }
        public double stddev { get; set; }
        public double volumeRaw { get; set; }
        public double volume { get; set; }
        public double background { get; set; }
        public double backgroundLevel { get; set; }
    }
}
