/*
 * Renders a bitmap scaled to fit the output area inside an 8-pixel margin, keeping its aspect
 * ratio and centring it, then overlays a marker for each step's application point. Each Draw call
 * also replaces ToScreen and ToImage, which convert between image pixels and screen coordinates
 * for that layout only, so they are valid only after Draw. Without an image, or when the output is
 * smaller than twice the margin, both conversions return default points.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace CALTADEX.ImageCalibration.Gen;

public class WedgeApplicationRenderer
{
    public DrawingVisual Image { get; set; }
    public WedgeApplicationRenderer()
    {
        Image = new DrawingVisual();
    }

    public System.Func<int, int, Point> ToScreen { get; set; }
    public System.Func<double, double, System.Drawing.Point> ToImage { get; set; }
    public void Draw(BitmapSource preRenderedImage, int outputW, int outputH,
        CalibrationMap stepWedge,
        System.Drawing.Point[] application, bool showLabels)
    {
        double renderW, renderLeft;
        double renderH, renderTop;
        const int margin = 8;
        var pen = new Pen(Brushes.ForestGreen, 1);
        using var drawingContext = Image.RenderOpen();

        // Transparent one-pixel rectangles at opposite corners stretch the visual's bounds to the
        // full output size even where the image does not reach.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 1, 1));
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(outputW - 1, outputH - 1, 1, 1));

        if (preRenderedImage is { } && (outputW >= margin * 2 && outputH >= margin * 2))
        {
            var imgRatio = (double)preRenderedImage.PixelWidth / preRenderedImage.PixelHeight;
            // Fits by width first and falls back to height. For a 416x316 output the area is
            // 400x300, and an 800x400 image (ratio 2) gives 400x200, top 8+(300-200)/2=58, left 8.
            renderW = outputW - margin * 2;
            renderH = renderW / imgRatio;
            if (renderH > (outputH - margin * 2))
            {
                renderH = outputH - margin * 2;
                renderW = renderH * imgRatio;
            }
            renderTop = margin + ((outputH - margin * 2) - renderH) / 2;
            renderLeft = margin + ((outputW - margin * 2) - renderW) / 2;

            var imageSection = new Rect(renderLeft, renderTop, renderW, renderH);

            drawingContext.DrawImage(preRenderedImage, imageSection);

            ToScreen = (x, y) => new Point(x / (double)preRenderedImage.PixelWidth * renderW + renderLeft, y / (double)preRenderedImage.PixelHeight * renderH + renderTop);
            // Inverse of ToScreen, truncating to whole image pixels.
            ToImage = (x, y) => new System.Drawing.Point((int)((x - renderLeft) / renderW * preRenderedImage.PixelWidth), (int)((y - renderTop) / renderH * preRenderedImage.PixelHeight));

            // Markers are drawn only when there is one application point per step.
            if (application != null && stepWedge != null && application.Length == stepWedge.Steps.Length)
            {
                var indexType = new Typeface("Courier New");

                for (var i = 0; i < stepWedge.Steps.Length; i++)
                {
                    var loc = ToScreen(application[i].X, application[i].Y);

                    drawingContext.DrawEllipse(Brushes.White, null, new Point(loc.X, loc.Y), 8, 8);
                    drawingContext.DrawEllipse(null, pen, new Point(loc.X, loc.Y), 6, 6);

                    if (showLabels)
                    {
                        // Each label sits to the left of its marker: a line from 60 to 10 pixels
                        // left, a 20-pixel box, and the 1-based step number centred in it.
                        drawingContext.DrawLine(pen, new Point(loc.X - 60, loc.Y), new Point(loc.X - 10, loc.Y));

                        drawingContext.DrawRectangle(Brushes.White, pen, new Rect(loc.X - 80, loc.Y - 10, 20, 20.0));

                        var txt = new FormattedText($"{i + 1}", System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                                indexType, 10, Brushes.Black, 1.0);
                        drawingContext.DrawText(txt, new Point(loc.X - 70 - txt.Width / 2, loc.Y - 5));
                    }
                }
            }
        }
        else
        {
            ToScreen = (_, _) => default;
            ToImage = (_, _) => default;
        }
    }
}
