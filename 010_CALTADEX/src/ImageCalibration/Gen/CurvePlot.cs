/*
 * Builds an OxyPlot model of calibration values (right axis) against pixel intensity (bottom
 * axis). It shows an optional fitted curve and a scatter of sampled points. The value axis extends
 * half the step range beyond the smallest and largest steps; for steps 0 to 100, the range is 100
 * and the limits are -50 and 150.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using CALTADEX.ImageJ;

namespace CALTADEX.ImageCalibration.Gen {
	class CurvePlot {

		public static PlotModel Build(Calibration calibration, CurveFitter? curve, int greyIntensityMaxValue, double[] sampledSteps) {


			var plotModel = new PlotModel(); 

			double steps_min = calibration.Map.Steps.Min();
			double steps_max = calibration.Map.Steps.Max();
			double range = steps_max - steps_min;
			var axisMin = steps_min - range * 0.5;
			var axisMax = steps_max + range * 0.5;

			// Plot Regression Curve
			if (curve is not null) {
				// Curve values are clamped just inside the value-axis limits. With limits -50 and
				// 150 the clamp bounds are -50.5 and 148.5. The curve is evaluated from 0 to
				// `greyIntensityMaxValue` in steps of one hundredth of that maximum.
				var FuncSeries = new FunctionSeries(
					// this function sets the bounds for the curve so elbow cases are not showm
					((x) => Math.Min(axisMax * 0.99, Math.Max(axisMin * 1.01, curve.f(x))))
					, // func
					0, // x0
					greyIntensityMaxValue, // x1
					greyIntensityMaxValue / 100.0 // this makes the curve 100 points
				);
				plotModel.Series.Add(FuncSeries);

			}

			// Plot Calibration point Midlines
			var CalPtsScatterPlots = new ScatterSeries {
				SeriesGroupName = "Samples",
			};
			// `sampledSteps[i]` pairs with `Steps[i]`, so `sampledSteps` needs at least as many
			// entries as `Steps`.
			for (int i = 0; i < calibration.Map.Steps.Length; i++) {
				CalPtsScatterPlots.Points.Add(
					new ScatterPoint(
						sampledSteps[i],
						calibration.Map.Steps[i]
					)
				);
			}
			plotModel.Series.Add(CalPtsScatterPlots);

			plotModel.Axes.Add(new LinearAxis {
				Position = AxisPosition.Right,
				Title = calibration.Map.UnitName + " (" + calibration.Map.UnitSymbol + ")",
				AbsoluteMinimum = axisMin,
				AbsoluteMaximum = axisMax,
			});
			plotModel.Axes.Add(new LinearAxis {
				Position = AxisPosition.Bottom,
				Title = "Pixel Intensity",
				AbsoluteMinimum = 0,
				AbsoluteMaximum = greyIntensityMaxValue
			});


			return plotModel;
			
		}
	}
}
