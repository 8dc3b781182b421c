/*
 * Builds a two-page PDF calibration report and adds a dictionary lookup helper. Build samples the
 * image at each map step's application point, fits a curve from those intensities to the step
 * values, and writes metadata, steps and fit quality on page one. Page two renders the image with
 * its wedge overlay to a 1000x1000 bitmap, writes it to a temporary PNG, and draws it onto the
 * page. Build needs non-null `mem` and `calibration.Application`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALTADEX.ImageJ;
using CALTADEX.ImageKit;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using CALTADEX.UIKit;
using System.Windows.Controls;
using System.Windows;

namespace CALTADEX.ImageCalibration.Gen {
	public static class CalibrationReport {

		/// <summary>
		/// Returns `defaultValue` when the key is absent. For example, calling GetValue("a", 5) on
		/// a dictionary without "a" gives 5.
		/// </summary>
		public static TV GetValue<TK, TV>(this IDictionary<TK, TV> dict, TK key, TV defaultValue = default) {
			if (!dict.TryGetValue(key, out var value))
				return defaultValue;
			return value;
		}

		public static PdfDocument Build(Calibration calibration, ImageMemory mem, GxPMetadata meta) {

			PdfDocument document = new PdfDocument();

			string fontName = "Arial"; // PDFsharp 6 (Core build) resolves only the standard Windows fonts
			var font1 = new XFont(fontName, 7, XFontStyle.Regular);
			var fontTitle = new XFont(fontName, 14, XFontStyle.Regular);
			var fontFixed = new XFont("Courier New", 7);

			// Element `a` is ignored, and index i samples `mem` at `Application[i]`, so
			// `Application` needs at least as many entries as `Steps`.
			double[] sampledSteps = calibration.Map.Steps.Select((a, i) => mem!.GetPixelValueS(calibration.Application![i])).ToArray();
			// The x values are the sampled pixel intensities and the y values are the map's step
			// values.
			var fitter = new CurveFitter(sampledSteps, calibration.Map.Steps);

			// The fit must run before `getRSquared` is read further down. The curve type is passed
			// as its integer value.
			fitter.doFit((int) calibration.CurveType);
			

			var page1 = document.AddPage();
			XGraphics canvas = XGraphics.FromPdfPage(page1);

			// first page is the certificate
			int liney = 30;
			// Returns the current line position and then moves down 10 points. The first call
			// gives (30,30) and the next gives (30,40), so a bare `NLY()` call leaves a blank
			// line.
			XPoint NLY(int x = 30) {
				var y = liney;
				liney += 10;
				return new(x, y);
			}

			canvas.DrawString("Image Calibration Report", fontTitle, XBrushes.Black, NLY());
			NLY();
			canvas.DrawString("GxP Project: " + meta.ProjectName, font1, XBrushes.Black, NLY());
			canvas.DrawString("Report Date: " + DateTime.Now.ToShortDateString(), font1, XBrushes.Black, NLY());
			canvas.DrawString("Calibration Date: " + (meta.AnalysisDate?.ToShortDateString() ?? "N/A"), font1, XBrushes.Black, NLY());
			canvas.DrawString("Reporting User: " + meta.User, font1, XBrushes.Black, NLY());
			canvas.DrawString($"Revision: {meta.Revision}", font1, XBrushes.Black, NLY());
			canvas.DrawString("Signed off: " + (meta.ApprovalDate?.ToShortDateString() ?? "NO"), font1, XBrushes.Black, NLY());
			canvas.DrawString("Signed off by: " + meta.ApproveUser, font1, XBrushes.Black, NLY());
			NLY();
			NLY();
			canvas.DrawString("Calibration Map", fontTitle, XBrushes.Black, NLY());
			NLY();
			canvas.DrawString("Name: " + calibration.Map.Name, font1, XBrushes.Black, NLY());
			canvas.DrawString("Units: " + calibration.Map.UnitName, font1, XBrushes.Black, NLY());
			canvas.DrawString($"Steps: {calibration.Map.Steps.Length}", font1, XBrushes.Black, NLY());
			// Steps are indented to x=40 in the fixed-width font, and each sampled intensity is
			// truncated to an int for display.
			for (int i = 0; i < calibration.Map.Steps.Length; i++) {
				canvas.DrawString(
					$"{i+1}: {calibration.Map.Steps[i]} {calibration.Map.UnitSymbol} sampled at pixel intensity: {(int)sampledSteps[i]}", 
					fontFixed, XBrushes.Black, NLY(40));
			}
			NLY();
			canvas.DrawString($"Curve Type: {calibration.CurveType}", font1, XBrushes.Black, NLY());
			canvas.DrawString($"Curve Fit Rsquared: {fitter.getRSquared()}", font1, XBrushes.Black, NLY());

			// Output applied image projections.

			var page2 = document.AddPage();
			XGraphics draw = XGraphics.FromPdfPage(page2);
			draw.DrawString("Calibration Map Application", fontTitle, XBrushes.Black, new XPoint(30, 30));

			// Display levels come from auto-levelling the image, and the colour spectrum is chosen
			// from its photometric-interpretation flag.
			var BitmapSource = ImageMemoryRenderer.bitmapSource(new[] { new imageComponent_t {
				imageMemory = mem!,
				range = HistogramAnalysis.autoLevels(mem!),
				colorSpectrum = mem!.BlackOnWhitePhotometricInterp ? colorSpectrum_t.whiteZero : colorSpectrum_t.blackZero
			} });
			var tile = new WedgeApplicationRenderer();
			// The tile is drawn at 1000x1000, which is the size of the render target below.
			tile.Draw(BitmapSource, 1000, 1000, calibration.Map, calibration.Application!, true);

			var renderTargetBitmap = new RenderTargetBitmap(1000, 1000, 96, 96, PixelFormats.Pbgra32);
			renderTargetBitmap.Render(tile.Image);

			PngBitmapEncoder encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));

			// The image goes through a PNG file because XImage is loaded from a path here; the
			// drawn image holds its data, so both temp files are deleted after drawing.
			var tempName = Path.GetTempFileName();
			// `GetTempFileName` creates a file at `tempName` itself, and the PNG goes to a second
			// path, so both are deleted afterwards.
			var tempFile = tempName + ".png";

			using(var stream = File.Create(tempFile)) {
				encoder.Save(stream);
			}

			var image = PdfSharp.Drawing.XImage.FromFile(tempFile);
			// The rectangle is square: each side is page one's width less a 30-point margin on
			// both sides.
			draw.DrawImage(image,
				new XRect(30, 50, page1.Width - 30*2, page1.Width- 30*2));
			image.Dispose();
			File.Delete(tempFile);
			File.Delete(tempName);

			return document;
		}
	}
}
