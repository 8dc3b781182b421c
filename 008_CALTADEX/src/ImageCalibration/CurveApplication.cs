namespace CALTADEX.ImageCalibration;

using System.Drawing;
using System.Linq;
using CALTADEX.ImageJ;
using CALTADEX.ImageKit;

/// <summary>
/// Represents the application of a curve fit to image data.
/// </summary>
/// <param name="LUT">The lookup table computed from the fit, one entry per pixel value.</param>
/// <param name="Fit">The parameters of the curve fit.</param>
public record CurveApplication(double[] LUT, CurveFitter Fit)
{

    /// <summary>
    /// Apply of a curve fit to image data.
    /// </summary>
    /// <param name="curveType">The type of curve fit which is applied.</param>
    /// <param name="wedge">The calibration wedge.</param>
    /// <param name="application">The points at which the readouts are taken from the image.</param>
    /// <param name="sourceMemory">The image memory the readouts are taken from.</param>
    public static CurveApplication Apply(CurveType curveType, CalibrationMap wedge, Point[] application, ImageMemory sourceMemory)
    {
        // Readouts keep the order of the application points, which is the order they are passed to
        // the fitter with the wedge steps.
        var readouts = (from point in application select sourceMemory.GetPixelValueS(point)).ToArray();
        var fitter = new CurveFitter(readouts, wedge.Steps);
        // The enum is passed as its numeric value, so CurveType values must match the fitter's fit
        // codes.
        fitter.doFit((int)curveType);
        // One entry per possible pixel value: 256 for 8-bit memory, 65536 for any other depth.
        // Entry i holds the fitted result for pixel value i.
        var lut = (from index in Enumerable.Range(0, sourceMemory.Depth == ImageMemoryDepth.EightBit ? 256 : 65536) select fitter.f(index)).ToArray();
        return new CurveApplication(lut, fitter);
    }
}
