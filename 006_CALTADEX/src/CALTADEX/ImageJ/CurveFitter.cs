/*
 * Fits paired x and y values to one curve type and evaluates the result. The constructor keeps the
 * arrays, and doFit scales x, fits by linear least squares or by Refine from InitialParams'
 * estimate, and stores the parameters and scale that f and getRSquared read. Until doFit runs the
 * fit code is -1 and userFunction throws, so f and getRSquared need it first; another doFit
 * replaces the fit.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using CALTADEX.CalibrationKit;
using static CALTADEX.CalibrationKit.CurveType;

namespace CALTADEX.ImageJ
{
   /// <summary>
   /// Least-squares fit of y against x with the fit codes of CALTADEX.CalibrationKit.CurveType. The
   /// straight line, polynomial and log fits are linear least squares; the others start from an
   /// estimate and are refined by Levenberg-Marquardt (with a simplex when that fails). x is divided
   /// by its largest magnitude while fitting (except for LOG2), so the parameters are for x / xScale.
   /// </summary>
   public class CurveFitter : UserFunction
   {
      /// <summary>
      /// Kept by reference, not copied; yData is indexed by each x's position, so both arrays need
      /// the same length.
      /// </summary>
      private readonly double[] xData, yData;
      private double[] parameters = [];
      private double xScale = 1;
      private int fitType = -1;

      public CurveFitter(double[] xData, double[] yData)
      {
         this.xData = xData;
         this.yData = yData;
      }

      public void doFit(int fitType)
      {
         this.fitType = fitType;
         double max = xData.Length == 0 ? 0 : xData.Max(Math.Abs);
         // Example: xData {2, -8, 4} gives max 8 and x {0.25, -1, 0.5}. Empty or all-zero data
         // keeps scale 1. LOG2 stays unscaled because p1·log(x/s) = p1·log x − p1·log s, and with
         // its intercept fixed at 0 that shift could not be absorbed.
         xScale = (CurveType)fitType == LOG2 || max == 0 ? 1 : max;
         var x = xData.Select(v => v / xScale).ToArray();
         // LOG2 fits the log term alone and puts 0 in front, so userFunction's shared LOG formula
         // reads p[0] as a zero intercept.
         parameters = (CurveType)fitType switch
         {
            STRAIGHT_LINE => Fit.LinearCombination(x, yData, _ => 1, v => v),
            POLY2 => Fit.LinearCombination(x, yData, _ => 1, v => v, v => v * v),
            LOG => Fit.LinearCombination(x, yData, _ => 1, Math.Log),
            LOG2 => [0, .. Fit.LinearCombination(x, yData, Math.Log)],
            _ => Refine(x, InitialParams(fitType, x, yData)),
         };
      }

      /// <summary>The fitted curve at x.</summary>
      public double f(double x) => userFunction(parameters, x / xScale);

      public double userFunction(double[] p, double x) => (CurveType)fitType switch
      {
         STRAIGHT_LINE => p[0] + p[1] * x,
         POLY2 => p[0] + p[1] * x + p[2] * x * x,
         EXPONENTIAL => p[0] * Math.Exp(p[1] * x),
         POWER => p[0] * Math.Pow(x, p[1]),
         LOG or LOG2 => p[0] + p[1] * Math.Log(x),
         RODBARD => p[3] + (p[0] - p[3]) / (1 + Math.Pow(x / p[2], p[1])),
         GAMMA_VARIATE => x <= p[1] ? 0 : p[0] * Math.Pow(x - p[1], p[2]) * Math.Exp(-p[3] * (x - p[1])),
         RODBARD2 => 1 + (p[0] - 1) / (1 + Math.Pow(x / p[2], p[1])),
         EXP_WITH_OFFSET => p[0] * (Math.Exp(p[1] * x) - 1),
         GAUSSIAN => p[0] * Math.Exp(-(x - p[1]) * (x - p[1]) / (2 * p[2] * p[2])) + p[3],
         EXP_RECOVERY => p[0] * (1 - Math.Exp(-p[1] * x)),
         _ => throw new ArgumentException("Unknown fit " + fitType),
      };

      /// <summary>1 - (residual sum of squares) / (sum of squares about the mean).</summary>
      public double getRSquared()
      {
         double mean = yData.Average();
         // Passes raw x, since f divides by xScale itself; if every y is equal, ssd is 0 and the
         // result is not finite.
         double sse = xData.Select((x, i) => Math.Pow(yData[i] - f(x), 2)).Sum();
         double ssd = yData.Sum(y => (y - mean) * (y - mean));
         return 1 - sse / ssd;
      }

      /// <summary>
      /// Works on scaled x: lo and hi index the smallest and largest x, top the largest y. The
      /// guarded cases come first, so the log-based estimates are used only when every logged value
      /// is positive.
      /// </summary>
      private static double[] InitialParams(int fit, double[] x, double[] y)
      {
         int lo = Array.IndexOf(x, x.Min()), hi = Array.IndexOf(x, x.Max()), top = Array.IndexOf(y, y.Max());
         double xMean = x.Average(), range = x[hi] - x[lo];
         switch ((CurveType)fit)
         {
            case EXPONENTIAL when y.All(v => v > 0):
               var e = Fit.Line(x, y.Select(v => Math.Log(v)).ToArray());
               return [Math.Exp(e.A), e.B];
            case POWER when y.All(v => v > 0) && x.All(v => v > 0):
               var w = Fit.Line(x.Select(v => Math.Log(v)).ToArray(), y.Select(v => Math.Log(v)).ToArray());
               return [Math.Exp(w.A), w.B];
            case EXPONENTIAL: return [y.Average(), 0];
            case POWER: return [y[hi], 1];
            case RODBARD: return [y[lo], 1, xMean, y[hi]];
            case RODBARD2: return [y[lo], 1, xMean];
            case GAMMA_VARIATE:
               // With exponent 2, (x−b)²·e^(−d(x−b)) peaks at x−b = 2/d, so d = 2/(x[top]−b) puts
               // the peak at x[top]; its height there is (x[top]−b)²·e^−2, which p[0] scales to
               // y[top]. b starts the curve a tenth of the x range before the first point.
               double b = x[lo] - 0.1 * range, d = 2 / Math.Max(x[top] - b, 1e-9);
               return [y[top] / (Math.Pow(x[top] - b, 2) * Math.Exp(-2)), b, 2, d];
            case EXP_WITH_OFFSET: return [y[hi] / (Math.E - 1), 1];
            case GAUSSIAN: return [y.Max() - y.Min(), x[top], range / 4, y.Min()];
            case EXP_RECOVERY: return [y[hi], 1 / xMean];
            default: throw new ArgumentException("Unknown fit " + fit);
         }
      }

      /// <summary>
      /// Tries Levenberg-Marquardt, then a simplex from the best point so far, and returns
      /// whichever of start and the results has the lowest squared error; a step that throws is
      /// skipped, so start is always a candidate.
      /// </summary>
      private double[] Refine(double[] x, double[] start)
      {
         // A sum that is NaN or infinite becomes double.MaxValue, so such parameter sets rank last
         // in MinBy and in the simplex.
         double Sse(double[] p) => x.Select((v, i) => Math.Pow(yData[i] - userFunction(p, v), 2)).Sum() is var s && double.IsFinite(s) ? s : double.MaxValue;
         var candidates = new List<double[]> { start };
         try
         {
            var model = ObjectiveFunction.NonlinearModel(
               (p, xs) => Vector<double>.Build.DenseOfEnumerable(xs.Select(v => userFunction(p.ToArray(), v))),
               Vector<double>.Build.DenseOfArray(x), Vector<double>.Build.DenseOfArray(yData));
            candidates.Add(new LevenbergMarquardtMinimizer(maximumIterations: 2000)
               .FindMinimum(model, Vector<double>.Build.DenseOfArray(start)).MinimizingPoint.ToArray());
         }
         catch (Exception) { }
         try
         {
            // Initial simplex steps are a tenth of each start value, 0.1 where it is 0 so that
            // parameter still moves.
            var simplex = NelderMeadSimplex.Minimum(ObjectiveFunction.Value(p => Sse(p.ToArray())),
               Vector<double>.Build.DenseOfArray(candidates.MinBy(Sse)!),
               Vector<double>.Build.DenseOfEnumerable(start.Select(v => v == 0 ? 0.1 : v * 0.1)), 1e-12, 5000);
            candidates.Add(simplex.MinimizingPoint.ToArray());
         }
         catch (Exception) { }
         return candidates.MinBy(Sse)!;
      }
   }
}
