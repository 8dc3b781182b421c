/*
 * Measures pixel intensities of multi-page images in three ways: a readout at one point, per-slice
 * measurement of line or curve profiles and of area shapes with several background-correction
 * methods, and a threshold flood fill that traces an outline around a clicked peak. measure
 * rasterizes the shapes once, then for each slice builds fresh result objects, derives shared
 * background statistics from designated background shapes when a "shape-" method is chosen, and
 * fills each result through local functions that close over that slice's page and pixel accessor.
 * Profile baselines come from calculateProfileBackground, which writes a constant, rolling-ball or
 * rubber-band baseline into the result's bg array before the caller subtracts it. autoTrace chains
 * dilatePeak, calculateEdgePoints and createOutlineFromEdgePoints, which share one boolean mask
 * indexed relative to the flood rectangle's top-left corner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Threading.Tasks;
using CALTADEX;
using CALTADEX.f;

namespace CALTADEX.ImageLib.Work
{

    /// <summary>
    /// Stateless helpers; every method works only on its arguments, so calls do not depend on each
    /// other's order.
    /// </summary>
    public static class Measure {

        /// <summary>
        /// Returns one intensity per slice at pixel (x, y), each read through the interpolator
        /// named by that slice and converted by its page.
        /// </summary>
        public static double[] intensity(Image image, ImageSlice[] slices, int x, int y) {
            Page page = image.page[slices[0].page];
            // The bounds check uses only the first slice's page, so all slices are assumed to
            // share its size; an out-of-bounds point yields a single zero whatever the slice
            // count.
            if (x < 0 || y < 0 || x >= page.width || y >= page.height) { // out of bounds
                return new double[1];
            }
            // Select keeps slice order, so element k of the result belongs to slices[k].
            return slices.Select((s) => {
                var pixel = PixelInterp.pixelInterpNamed(s.intensity, image.page[s.page].greyUpperBound);
                return image.page[s.page].intensity(pixel(image.page[s.page], x, y));
            }).ToArray();
        }
        /// <summary>
        /// "line" and "curve" shapes are measured as profiles along a path; every other kind is
        /// measured as a filled area.
        /// </summary>
        private static bool isProfileKind(string kind) {
            return kind == "line" || kind == "curve";
        }
        

        /// <summary>
        /// Returns result[slice][shape]: a LineMeasurement for profile shapes, otherwise an
        /// AreaMeasurement, each with shapeRef set to the shape's index.
        /// </summary>
        public static object[][] measure(Image image, ImageSlice[] slices, BackgroundProps[] bgprops, MeasureShape[] shapes) { 
            if (slices == null) { throw new ArgumentNullException("slices"); }
            if (bgprops == null) { throw new ArgumentNullException("bgprops"); }
            // bgprops is matched to slices by index, so bgprops[k] configures the background for
            // slices[k].
            if (slices.Length != bgprops.Length) { throw new ApplicationException("provide background props for each slice"); }
            // Profile widths of 0, 1 and 2 take a single pixel per point, and wider profiles must
            // be odd so the sample row centres on the path; for example a width of 4 is rejected
            // and 5 is accepted.
            for (int i = 0; i < shapes.Length; i++) {
                if (isProfileKind(shapes[i].kind) && shapes[i].curveWidth > 2 && (shapes[i].curveWidth % 2) == 0) {
                    throw new NotSupportedException("Line width MUST be odd for shape " + i);
                }
            }

            // Pages are resolved once so the slice loop below indexes them directly.
            Page[] pslices = slices.Select((s) => image.page[s.page]).ToArray();
            Object[][] result = new object[slices.Length][];

            // first generate rasterized lines or get each
            CALTADEX.f.RasterizedLine[] rasterized = shapes.AsParallel().AsOrdered().Select((s) => {
                // AsOrdered above keeps rasterized[j] aligned with shapes[j]; area shapes get null
                // here and are rasterized into shapeGeometry instead.
                if (s.kind == "curve") {
                    return ShapeGeometry.rasterizeCurve(s);
                } else if (s.kind == "line") {
                    return ShapeGeometry.rasterizeLine(s);
                } else {
                    return null;
                }
            }).ToArray();
            // shapeGeometry mirrors rasterized: non-null only for area shapes, at the same
            // indices.
            ShapeGeometry[] shapeGeometry = shapes.Select((s) => {
                if (isProfileKind(s.kind)) {
                    return null;
                } else {
                    return ShapeGeometry.rasterizeShape(s);
                }
            }).ToArray();

            // Builds a zeroed result for shape j; the profile arrays get one entry per rasterized
            // point, because measureShapeProfile accumulates into them with +=.
            Func<MeasureShape, int, object> shapeResult = (MeasureShape s, int j) => {
                if (isProfileKind(s.kind)) {
                    return new LineMeasurement {
                        shapeRef = j, 
                            length = rasterized[j].points.Length,
                            profileRaw = new double[rasterized[j].points.Length],
                            profile = new double[rasterized[j].points.Length],
                            volume = new double[rasterized[j].points.Length],
                            volumeRaw = new double[rasterized[j].points.Length],
                            oob = new short[rasterized[j].points.Length], 
                            width = shapes[j].curveWidth,
                            curvePath = rasterized[j].points,
                            curveBounds = rasterized[j].bounds
                            };
                } else {
                    return new AreaMeasurement() {shapeRef = j};
                }
            };
            // Each slice gets its own result objects, so the accumulation for one slice never
            // touches another.
            for (int sliceIndex = 0; sliceIndex < slices.Length; sliceIndex++) {
                result[sliceIndex] = shapes.Select(shapeResult).ToArray();
            }

            var full = new recti(0, 0, pslices[0].width, pslices[0].height);

            for (int slicei = 0; slicei < slices.Length; slicei++) {
                var page = pslices[slicei]; // for speed
                var slice = slices[slicei];
                // pixelOOB returns the raw grey index of a pixel; measureShapeInterior treats a
                // negative index as outside the page.
                var pixel = PixelInterp.pixelInterpNamed(slice.intensity, page.greyUpperBound);
                var pixelOOB = (int x, int y) => pixel(page, x, y);
                // pixelInterp converts that index to intensity; measureShapeProfile treats NaN
                // from it as outside the page.
                var pixelInterp = (int x, int y) => page.intensity(pixelOOB(x, y));

                var pageResults = result[slicei];
                // These hold the aggregate statistics of the background shapes and stay 0 unless a
                // "shape-" method with background shapes is set; getShapeBgLevel reads them.
                var bgShapeMin = 0.0;
                var bgShapeMax = 0.0;
                var bgShapeMed = 0.0;
                var bgShapeMean = 0.0;

                var bgprop = bgprops[slicei];
                // Background shapes are measured ahead of the main pass because the shape-based
                // level that every other shape uses depends on their interior min, max and mean.
                if (bgprop.backgroundShape != null &&
                    bgprop.backgroundShape.Length > 0 &&
                    bgprop.backgroundMethod.StartsWith("shape-")) {
                    /// measure each shapes standalone, because for backgrounds we need the interior colors
                    bgShapeMax = Double.NegativeInfinity;
                    bgShapeMin = Double.PositiveInfinity;
                    foreach (int i in bgprop.backgroundShape) {
                        measureShapeInterior(i, null); // gets interior but no histogram, for normal results
                        bgShapeMax = Math.Max(bgShapeMax, ((AreaMeasurement) pageResults[i]).max);
                        bgShapeMin = Math.Min(bgShapeMin, ((AreaMeasurement) pageResults[i]).min);
                    }
                    // Every index in backgroundShape must refer to an area shape, since the casts
                    // here would fail on a LineMeasurement.
                    bgShapeMean = bgprop.backgroundShape.Average((i) => ((AreaMeasurement) pageResults[i]).mean);
                    // The "med" level is the midpoint of the overall min and max, not a median:
                    // mins 10 and 20 with maxes 50 and 80 give min 10, max 80, med 45.
                    bgShapeMed = (bgShapeMin + bgShapeMax) / 2;
                    // measureShapeInterior adds to area and volumeRaw, so these fields are reset
                    // before the main pass measures the background shapes again; otherwise their
                    // totals would double.
                    foreach (int i in bgprop.backgroundShape) {
                        ((AreaMeasurement) pageResults[i]).area = 0;
                        ((AreaMeasurement) pageResults[i]).max = 0;
                        ((AreaMeasurement) pageResults[i]).mean = 0;
                        ((AreaMeasurement) pageResults[i]).min = 0;
                        ((AreaMeasurement) pageResults[i]).volumeRaw = 0;
                        ((AreaMeasurement) pageResults[i]).volume = 0;
                    }
                }
                // With MaxDegreeOfParallelism 1 the shapes are processed one at a time; the
                // local-init delegate supplies one histogram with a bin for every grey index from
                // 0 to greyUpperBound, which is reused across shapes.
                Parallel.For(0, shapes.Length, new ParallelOptions() {MaxDegreeOfParallelism=1}, () => new int[page.greyUpperBound + 1], (i, loop, histo) => {
                    if (pageResults[i] is LineMeasurement) {
                        measureShapeProfile(i);
                    } else if (pageResults[i] is AreaMeasurement) {
                    // The shared histogram is cleared before each area shape so counts do not
                    // carry over from the previous shape.
                    for (int j = 0; j <= page.greyUpperBound; j ++) {
                        histo[j] = 0;
                    }
                    measureShapeInterior(i, histo);
                    }
                    return histo;
                }, (histo) => { return; });

                // Samples the page along shape i's rasterized path, derives a background per
                // point, then fills the subtracted profile, the volume and their max and sum
                // summaries.
                void measureShapeProfile(int i) {
                    var s = shapes[i];
                    var raster = rasterized[i];
                    var r = pageResults[i] as LineMeasurement;
                    var ib = raster.bounds;
                    int curveWidth = s.curveWidth;
                    // Half-width of the sample row: width 5 gives 2, so samples run from x-2 to
                    // x+2 on the point's own row.
                    int curveWidthPre = (curveWidth - 1) / 2;
                    for (int j = 0; j < raster.points.Length; j++) {
                        int y = raster.points[j].y;
                        int x = raster.points[j].x;
                        int tot = 0;
                        // Narrow profiles read one pixel per point; an off-page pixel is flagged
                        // in oob and counts as 0.
                        if (curveWidth < 3) {
                            double e = pixelInterp(x, y);
                            if (Double.IsNaN(e)) {
                                r.oob[j] = (short) 1;
                                r.profileRaw[j] = 0;
                                r.volumeRaw[j] = 0;
                            } else {
                                r.oob[j] = (short) 0;
                                r.profileRaw[j] = e;
                                r.volumeRaw[j] = e;
                            }
                        } else {
                            // Wide profiles sum a horizontal row of samples; off-page samples are
                            // skipped but still set the point's oob flag.
                            int sxR = x - curveWidthPre;
                            for (int o = 0; o < curveWidth; o++) {
                                int tx = sxR + o;
                                double e = pixelInterp(tx, y);
                                if (!Double.IsNaN(e)) {
                                    r.profileRaw[j] += e;
                                    r.volumeRaw[j] += e;
                                    tot++;
                                } else {
                                    r.oob[j] = (short) 1;
                                }
                            }
                        }
                        // The sum is divided by the full width, not by the in-bounds count, so
                        // off-page samples act as zeros in the mean while volumeRaw keeps the
                        // plain sum; for width 3 with samples 10, 20 and off-page, profileRaw is
                        // 10 and volumeRaw is 30.
                        if (curveWidth > 2 && tot > 0) {
                            r.profileRaw[j] /= curveWidth;
                        }
                    }
                    // bg must be filled before the subtraction loops below, which index r.bg per
                    // point.
                    calculateProfileBackground(r, bgprop, getShapeBgLevel());
                    for (int j = 0; j < r.profileRaw.Length; j++) {
                        r.profile[j] = r.profileRaw[j] - r.bg[j]; // single-summing of background with subraction from volume measures
                    }
                    // For narrow profiles the volume equals the background-corrected profile; wide
                    // profiles subtract the background once for each in-bounds sample, so width 3
                    // with samples 10, 20, 30 and a background of 5 gives a volume of 45 and a
                    // profile of 15.
                    if (curveWidth < 3) {
                        for (int j = 0; j < raster.points.Length; j++) {
                            r.volume[j] = r.profileRaw[j] - r.bg[j];
                        }
                    } else {
                        for (int k = 0; k < raster.points.Length; k++) {
                            int y = raster.points[k].y;
                            int xLeft = raster.points[k].x - curveWidthPre;
                            for (int j = 0; j < curveWidth; j++) {
                                int x = xLeft + j;
                                double e = pixelInterp(x, y);
                                if (!Double.IsNaN(e)) {
                                    r.volume[k] += (e - r.bg[k]);
                                }
                            }
                        }
                    }
                    // The summaries cover every point of the path, including points flagged as
                    // off-page.
                    r.bgMax = r.bg.Max();
                    r.bgSum = r.bg.Sum();
                    r.volumeMax = r.volume.Max();
                    r.volumeSum = r.volume.Sum();
                    r.volumeRawMax = r.volumeRaw.Max();
                    r.volumeRawSum = r.volumeRaw.Sum();
                    r.profileMax = r.profile.Max();
                    r.profileSum = r.profile.Sum();
                    r.profileRawMax = r.profileRaw.Max();
                    r.profileRawSum = r.profileRaw.Sum();
                }

                // Accumulates area, raw volume, min, max and mean over the in-bounds interior of
                // shape j, and the standard deviation when a histogram is passed; background
                // shapes are first measured with a null histogram.
                void measureShapeInterior(int j, int[] histo) {
                    var shape = shapes[j];
                    var areaResult = pageResults[j] as AreaMeasurement;
                    // Starting min and max at the opposite extremes lets the first in-bounds pixel
                    // set both.
                    areaResult.min = Double.MaxValue;
                    areaResult.max = Double.MinValue;
                    double bg = getShapeBgLevel();
                    // "surface-min" uses the lowest interior intensity as the background level,
                    // replacing the shape-based level.
                    if (bgprops[slicei].backgroundMethod == "surface-min") {
                        bg = Double.MaxValue;
                        shapeGeometry[j].iterateInterior((x, y) => {
                            int q = pixelOOB(x, y);
                            if (q >= 0) {
                                bg = Math.Min(page.intensity(q), bg);
                            } 
                        });
                    } else
                    if (bgprops[slicei].backgroundMethod == "edge-average") {
                        bg = 0;
                        int bgn = 0;
                        shapeGeometry[j].iterateEdge((x, y) => {
                            int q = pixelOOB(x, y);
                            if (q >= 0) {
                                bgn++;
                                bg = bg + page.intensity(q);
                            } 
                        });
                        if (bgn > 0) { bg = bg / bgn; }
                    }

                    // Off-page pixels only set the oob flag and are left out of area, volume, min,
                    // max and the histogram.
                    shapeGeometry[j].iterateInterior((x, y) => {
                        int q = pixelOOB(x, y);
                        if (q < 0) {
                            areaResult.oob = true;
                            return;
                        }
                        double e = page.intensity(q);
                        areaResult.area++;
                        areaResult.volumeRaw += e;
                        areaResult.max = Math.Max(areaResult.max, e);
                        areaResult.min = Math.Min(areaResult.min, e);
                        if (histo != null) {
                            histo[q]++;
                        }
                    });
                    // The total background scales with the counted area: area 4, volumeRaw 100 and
                    // level 10 give background 40, volume 60 and mean 25.
                    areaResult.backgroundLevel = bg;
                    areaResult.background = bg * areaResult.area;
                    areaResult.volume = areaResult.volumeRaw - areaResult.background;
                    // An empty interior gives a mean of 0 instead of dividing by zero.
                    areaResult.mean = areaResult.area < 1 ? 0 : areaResult.volumeRaw / areaResult.area;
                    // Standard deviation comes from the histogram as the sum of count times the
                    // squared difference between the bin's intensity and the mean, divided by area
                    // minus 1.
                    if (histo != null) {
                        double stddevSum = 0;
                        for (int i = 0; i <= page.greyUpperBound; i++) {
                            if (histo[i] > 0) {
                                double t = Math.Abs(page.intensity((ushort) i) - areaResult.mean);
                                t *= t;
                                t *= histo[i];
                                stddevSum += t;
                            }
                            areaResult.stddev = Math.Sqrt(stddevSum / (areaResult.area - 1));
                        }
                    }

                }
                // Maps the "shape-" methods to the statistics gathered from the background shapes;
                // every other method yields 0 here and may be replaced later by the caller.
                double getShapeBgLevel() {
                    double bg = 0;
                    switch(bgprops[slicei].backgroundMethod) {
                        case "shape-min": bg = bgShapeMin; break;
                        case "shape-max": bg = bgShapeMax; break;
                        case "shape-med": bg = bgShapeMed; break;
                        case "shape-mean": bg = bgShapeMean; break;
                        default: bg = 0; break;
                    }
                    return bg;
                }
            }
            return result;
        }

        /// <summary>
        /// Breadth-first flood fill from start that marks every connected pixel inside fillBounds
        /// whose intensity is at least minIntensity; it returns true when at least one pixel was
        /// marked.
        /// </summary>
        private static bool dilatePeak(vec2i start, int minIntensity, recti fillBounds, bool[,] floodMask, Func<Page, int, int, int> interp, Page page, bool eightWay = false) {
            List<vec2i> dilatePoints = new List<vec2i> { start };
            List<vec2i> newPoints = new List<vec2i>();
            bool ever = false;
            // Each pass expands the whole current frontier; newPoints becomes the next frontier,
            // and the loop ends when a pass adds nothing.
            while(dilatePoints.Count > 0) {
                newPoints.Clear();
                while(dilatePoints.Count > 0) {
                    var p = dilatePoints[0];
                    dilatePoints.RemoveAt(0);
                    var up = new vec2i(p.x, p.y - 1);
                    var dn = new vec2i(p.x, p.y + 1);
                    var rt = new vec2i(p.x + 1, p.y);
                    var lf = new vec2i(p.x - 1, p.y);
                    dilatePeakFromPoint(up, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                    dilatePeakFromPoint(dn, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                    dilatePeakFromPoint(rt, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                    dilatePeakFromPoint(lf, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                    if (eightWay) {
                        var rtup = new vec2i(p.x + 1, p.y - 1);
                        var rtdn = new vec2i(p.x + 1, p.y + 1);
                        var lfup = new vec2i(p.x - 1, p.y - 1);
                        var lfdn = new vec2i(p.x - 1, p.y + 1);
                        dilatePeakFromPoint(rtup, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                        dilatePeakFromPoint(rtdn, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                        dilatePeakFromPoint(lfup, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                        dilatePeakFromPoint(lfdn, ref newPoints, minIntensity, fillBounds, floodMask, interp, page);
                    }
                }
                // The start pixel is not marked itself, so the result is false only when none of
                // its neighbours meets the threshold.
                if (!ever && newPoints.Count != 0) {
                    ever = true;
                }
                // Copying into a new list matters because newPoints is cleared at the start of the
                // next pass.
                dilatePoints = new List<vec2i>(newPoints);
            }
            return ever;
        }

        /// <summary>
        /// Adds point to the frontier when it lies inside fillBounds, is not yet marked and meets
        /// the intensity threshold; marking it here ensures each pixel enters the frontier at most
        /// once.
        /// </summary>
        private static void dilatePeakFromPoint(vec2i point, ref List<vec2i> newPoints, int minIntensity, recti fillBounds, bool[,] floodMask, Func<Page, int, int, int> interp, Page page) {
            if (recti.contains(fillBounds, point)) {
                int nx = point.x - fillBounds.left;
                int ny = point.y - fillBounds.top;
                // Mask indices are relative to the rectangle's top-left corner, so the mask only
                // needs the rectangle's size.
                if (floodMask[nx, ny] == true) { return; }
                if (page.intensity(interp(page, point.x, point.y)) >= minIntensity) {
                    newPoints.Add(point);
                    floodMask[nx, ny] = true;
                }
            }
        }

        /// <summary>
        /// For each mask row that has any marked pixel, records its leftmost and rightmost marked
        /// pixels in page coordinates; mask indices are [x, y].
        /// </summary>
        private static List<vec2i> calculateEdgePoints(recti floodArea, bool[,] floodMask) {
            List<vec2i> edgePoints = new List<vec2i>();
            List<vec2i> edgePointsBot = new List<vec2i>();
            for (int j = 0; j < floodArea.h; j++) { // left edge
                bool set = false;
                vec2i edge = default(vec2i), edgeBot = default(vec2i);
                // edge keeps the first marked pixel of the row and edgeBot is overwritten until it
                // holds the last one.
                for (int i = 0; i < floodArea.w; i++) {
                    if (floodMask[i, j] == true) {
                        if (!set) {
                            edge.set(i + floodArea.left, j + floodArea.top);
                            set = true;
                        }
                        edgeBot.set(i + floodArea.left, j + floodArea.top);
                    }
                }
                if (set == true) {
                    edgePoints.Add(edge);
                    // A row with one marked pixel contributes only its left point, so no vertex
                    // appears twice.
                    if (!edgeBot.Equals(edge)) {
                        edgePointsBot.Add(edgeBot);
                    }
                }
            }
            var result = new List<vec2i>(edgePoints); // last pixels on each line at the bottom
            // The Stack reverses the right-edge points, so the list runs down the left side and
            // back up the right side around the region.
            result.AddRange(new Stack<vec2i>(edgePointsBot));
            return result;
            // note that to make an outline path from these points, the first point
            // must be used at the end to close, and that there might need to be points
            // inserted into cleft corners (pixel left up or pixel right down detaches
            // from the path)
        }

        /// <summary>
        /// True when checkPoint extends the axis-aligned segment from startPoint to endPoint in the
        /// same direction; for start (2,0), end (2,3), check (2,5) the y steps are -3 and -2, so it
        /// returns true, and any diagonal segment returns false.
        /// </summary>
        private static bool pointIsOnLine(vec2i startPoint, vec2i endPoint, vec2i checkPoint) {
            if ((startPoint.x != endPoint.x) && (startPoint.y != endPoint.y)) {
                return false;
            }
            int dsx = startPoint.x - endPoint.x; //change due to x
            int dsy = startPoint.y - endPoint.y; //change due to y
            int dcx = endPoint.x - checkPoint.x; //change due to x of check
            int dcy = endPoint.y - checkPoint.y; //change due to y of check
            // Both differences having the same sign means endPoint lies between startPoint and
            // checkPoint or on one of them.
            if ( dsx == 0 && dcx == 0) { //if the x doesn't change
                if ( dcy <= 0 && dsy <= 0) { return true; } //and the y hasn't gone in the wrong dir, it is on the line
                if ( dcy >= 0 && dsy >= 0) { return true; }
            }  else if ( dsy == 0 && dcy == 0) { //if the y doesn't change
                if ( dcx <= 0 && dsx <= 0) { return true; } //and the x hasn't gone in the wrong dir, it is on the line
                if ( dcx >= 0 && dsx >= 0) { return true; }
            } 
            return false;
        }

        /// <summary>
        /// Turns the ordered edge points into outline vertices: straight runs are first collapsed
        /// to their end points, then each vertex is moved onto the pixel corner that lies on the
        /// region's outside.
        /// </summary>
        private static List<vec2i> createOutlineFromEdgePoints(List<vec2i> edgePoints, recti floodArea, bool[,] floodMask) { //eliminate overlapping points on the same line
            List<vec2i> adjustedOutline0 = new List<vec2i>();
            for (int i = 0; i < edgePoints.Count; i++) {
                int co = adjustedOutline0.Count;
                // When a new point continues the last segment, the last vertex slides forward
                // instead of adding one, so only corners remain.
                if (co >= 2) {
                    if (pointIsOnLine(adjustedOutline0[co - 2], adjustedOutline0[co - 1], edgePoints[i])) { 
                        adjustedOutline0[co - 1] = edgePoints[i];
                    } else {
                        adjustedOutline0.Add(edgePoints[i]);
                    }
                } else {
                    adjustedOutline0.Add(edgePoints[i]);
                }
            }
            List<vec2i> adjustedPoints = new List<vec2i>();
            // Neighbours to the right and below are tested; one outside the flood area counts as
            // unmarked.
            adjustedOutline0.ForEach((p) => { // determintes which side of each vertex is cleft, moves it down/right
                bool dx = false;
                bool dy = false;
                var pdx = new vec2i(p.x + 1, p.y);
                var pdy = new vec2i(p.x, p.y + 1);
                vec2i check = new vec2i(pdx.x - floodArea.left, pdx.y - floodArea.top);
                if (recti.contains(floodArea, pdx)) {
                    if (floodMask[check.x, check.y] == false) {
                        dx = true;
                    }
                } else {
                    dx = true;
                }
                check.set(pdy.x - floodArea.left, pdy.y - floodArea.top);
                if (recti.contains(floodArea, pdy)) {
                    if (floodMask[check.x, check.y] == false) {
                        dy = true;
                    }
                } else {
                    dy = true;
                }
                // A vertex with no marked pixel to its right or below moves by one toward that
                // side: a lone pixel at (5,5) becomes the corner (6,6).
                int x2 = dx ? p.x + 1: p.x;
                int y2 = dy ? p.y + 1: p.y;
                adjustedPoints.Add(new vec2i(x2, y2));
            });
            return adjustedPoints;
        }

        /// <summary>
        /// Traces the outline of the bright region around (x, y) as pixel-corner vertices, or
        /// returns null when the point is off the page or no neighbour of it passes the threshold.
        /// </summary>
        public static IEnumerable<vec2i> autoTrace(Image image, ImageSlice slice, int x, int y, int threshold, int bounds) {
            Page page = image.page[slice.page];
            if (x < 0 || y < 0 || x >= page.width || y >= page.height) { // out of bounds
                return null;
            }
            var pixel = PixelInterp.pixelInterpNamed(slice.intensity, image.page[slice.page].greyUpperBound);

            // The cut-off is relative to the clicked pixel: intensity 120 with threshold 20
            // includes all connected pixels of at least 100.
            int min = (int)(image.page[slice.page].intensity(pixel(image.page[slice.page], x, y)) - threshold);

            // Centres a square of side bounds on the click: bounds 21 at (100,100) gives a
            // rectangle starting at (90,90) of size 21 by 21.
            int hb = (int)Math.Floor((double)bounds / 2.0f);
            var floodArea = new recti(x - hb, y - hb, bounds, bounds);
            // The mask is allocated after limitTo, so its size matches the rectangle as limited to
            // the page.
            floodArea.limitTo(page.width, page.height);
            bool[,] floodMask = new bool[floodArea.w, floodArea.h];
            // The flood fill is four-way only; the diagonal option stays off.
            if (dilatePeak(new vec2i(x, y), min, floodArea, floodMask, pixel, image.page[slice.page], false)) {
                return createOutlineFromEdgePoints(calculateEdgePoints(floodArea, floodMask), floodArea, floodMask).ToArray();
            }
            return null;
        }
        /// <summary>
        /// Fills r.bg with one baseline value per profile point according to the background method;
        /// the caller subtracts it to produce profile and volume.
        /// </summary>
        private static void calculateProfileBackground(LineMeasurement r, BackgroundProps measure, double shapebg) {
            // https://github.com/imagej/imagej1/blob/master/ij/plugin/filter/BackgroundSubtracter.java
            if (r.profileRaw.Length < 1) {
                // An empty profile gets empty arrays and no baseline is computed, so the
                // algorithms below can assume at least one point.
                r.bg = new double[0];
                r.profile = new double[0];
                r.volume = new double[0];
                return;
            }
            // All "shape-" methods use the single level already derived from the background
            // shapes.
            if (measure.backgroundMethod.StartsWith("shape-")) { // if shape, shapebg already determined pass through shape
                subtractConstantValue(r, shapebg);
                return;
            }
            switch(measure.backgroundMethod) {
                case "rolling-ball":
                    // The ball radius in points is the profile length divided by backgroundRadius
                    // with integer truncation: 200 points and a backgroundRadius of 10 give 20,
                    // and a backgroundRadius of 0 yields a zero baseline.
                    rollingBall(r, measure.backgroundRadius == 0 ? 0 : (int)((double)r.profileRaw.Length / (double)measure.backgroundRadius));
                    break;
                case "rubber-band": rubberBandBackground(r); break;
                case "constant-value": 
                    // "profile-minimum" takes the lowest raw profile value; any other text is
                    // parsed as an XML-format number, and XmlConvert throws on text it cannot
                    // parse.
                    var v = (measure.constantValue == "profile-minimum") ? r.profileRaw.Min() : 
                        XmlConvert.ToDouble(measure.constantValue);
                    subtractConstantValue(r, v);
                    break;
                default: // note this catches constant-value = 0 too
                    subtractConstantValue(r, 0);
                    break;
            }
            
        }

        /// <summary>
        /// Only fills the baseline array with v; the caller performs the subtraction.
        /// </summary>
        private static void subtractConstantValue(LineMeasurement s, double v) {
            s.bg = s.profileRaw.Select((_) => v).ToArray();
        }
        
        /// <summary>
        /// RollingBall background algorithm based on
        /// https://github.com/imagej/imagej1/blob/master/ij/plugin/filter/BackgroundSubtracter.java
        /// Originally, this algorithm based on Sternberg, Stanley (1983) Biomedical image processing, IEEE Computer 16:22-34 Fiji
        /// </summary>
        /// <param name="s">the LineMeasurement of the profile and bg results</param>
        /// <param name="radius">the radius in points of the ball - 10% is a good start (looking for biggest slope over 1/2 to 3/2 striding - below that - statistics of each group of 3</param>
        private static void rollingBall(LineMeasurement s, int radius) {
            // Tolerance for deciding where the baseline touches the data after clamping.
            bool FLOATS_EQUAL(double br, double by) { return Math.Abs(br - by) < 0.00001; }
            // A radius below 1 leaves an all-zero baseline.
            if (radius < 1) { // unconditioned return of 0 pins
                s.bg = new double[s.profileRaw.Length];
                return;
            }
            var  data = s.profileRaw;
            double lastMax = 0;
            // The steepest slope, taken as the absolute change across four samples divided by 4,
            // sets the ball height, so the ball scales with the profile's sharpest rise and skips
            // the first two and last two points.
            for (int i = 2; i < data.Length - 2; i++) { // ln 291 ==> ignores first 2 and last 2 pixels
                double aa = Math.Abs((data[i + 2] - data[i - 2]) / 4);
                lastMax = Math.Max(lastMax, aa);
            }
            // ball_scale of a sixth of that slope becomes the ball's height per unit of radius.
            double ball_scale = lastMax / 6;
            int width = data.Length;
            double[] background = new double[data.Length];
            // sphere versus circle: Rolling ball is computed as a sphere (to accomodate
            // offsets in y), but we are only need to compute as a radius, so we scale down.
            double[] minballInit = new double[radius + 1];
            // minballInit[d] is the ball height at distance d from its centre, sqrt(r*r - d*d) *
            // scale; with r = 3 and scale 1 it is 3, 2.83, 2.24, 0.
            for (int i = 0; i <= radius; i++) {
                minballInit[radius - i] = Math.Sqrt((double)radius * (double)radius - (double)(radius - i) * (double)(radius - i)) * ball_scale;
            }
            // For each centre the ball is lowered until it touches the data from below, and every
            // sample under it is raised to the ball's surface; the baseline is the highest ball
            // surface seen at each point.
            for (int i = 0; i < width; i++) {
                double min_val = 999999.9;
                int lim = Math.Min(width - 1, i + radius);
                for (int z = Math.Max(0, i - radius); z <= lim; z++) {
                    min_val = Math.Min(min_val, data[z] - minballInit[Math.Abs(i - z)])
                    ;
                }
                for (int z = Math.Max(0, i - radius); z <= lim; z++) {
                    background[z] = Math.Max(background[z], min_val + minballInit[Math.Abs(i - z)])
                    ;
                }
            }
            // Clamping keeps the baseline from exceeding the data, so background-corrected values
            // are never negative here.
            for (int i = 0; i < width; i++) {
                if (background[i] > data[i]) {
                    background[i] = data[i];
                }
            }
            // Between each pair of consecutive touch points the baseline is replaced by the
            // straight line joining the data values there, again clamped to the data.
            int start = -1;
            for (int i = 0; i < width; i++) { // line 391
                if (FLOATS_EQUAL(background[i], data[i])) {
                    if (start == -1) {
                        start = i;
                    } else {
                        int end = i;
                        double base0 = data[start];
                        double height0 = data[end];
                        // With touch points at 2 and 6 holding 10 and 18 the slope is 2 and the
                        // intercept 6, so point 4 gets 14 unless the data there is lower.
                        var slope = (height0 - base0) / (end - start);
                        var intercept = height0 - (slope * end);
                        for (int z = start; z < end; z++) {
                        double u = data[z];
                            background[z] = (slope * z) + intercept;
                            if (background[z] > u) {
                                background[z] = u;
                            }
                        }
                        start = end;
                    }
                }
            }
            s.bg = background;
        }

        /// <summary>
        /// More appropriate for single peaks
        /// </summary>
        /// <param name="s">the LineMeasurement of the profile and bg results</param>
        private static void rubberBandBackground(LineMeasurement s) {
            // The caller returns early for empty profiles, so Xi[0] and Xi[cnt - 1] exist; the
            // baseline is built in two halves that meet at the first global minimum.
            double[] Xi = s.profileRaw;
            int cnt = Xi.Length;


            // first find minimum
            double minVal = double.MaxValue;
            int min_idx = -1;

            // The strict comparison keeps the first index when the minimum occurs more than once.
            for (int i = 0; i < cnt; ++i) {
                if (Xi[i] < minVal) {
                    minVal = Xi[i];
                    min_idx = i;
                }
            }

            // second compute "rubber band" for the left side first
            s.bg = new double[cnt];
            // XL and prevII form the current anchor of the left half, starting at the first
            // sample; each straight baseline segment starts at an anchor.
            double prevK = 0, XL = Xi[0];
            long prevII = 0;
            bool toggle = false;
            // sample further
            for (int ii = 1; ii < (min_idx + 1); ++ii) {
                double k2;           // gradient between current point and min_val point
                double YII = Xi[ii];

                // Reaching the minimum closes the last segment, drawing a straight line from the
                // anchor through the minimum inclusive.
                if ((min_idx == ii)) {   // has min_val been reached ? -> simple calculation with k² = k
                    double k = (XL - YII) / (prevII - ii);     // gradient between current point and last point with gradient k[i-1] != k[i]

                    double intercept = XL - (k * prevII);

                    for (long i = prevII; i < (ii + 1); ++i) {
                        s.bg[i] = (k * i) + intercept;
                    }
                    break;
                } else {                        // no a special condition
                    // k2 is the slope from the anchor down to the minimum and k1 the slope from
                    // the current point down to it; both are measured as drop per step toward the
                    // minimum.
                    k2 = (XL - minVal) / (min_idx - prevII);
                    if (ii == 1) {
                        prevK = k2;
                    }
                    // calculate k for the two sections
                    double k1 = (YII - minVal) / (min_idx - ii);
                    // toggle records that the current point has fallen below the anchor-to-minimum
                    // line.
                    if ((k2 > k1)) {
                        toggle = true;
                    }
                    // Once toggled, a rise in k1 over the previous point's slope makes that
                    // previous sample the new anchor, and the baseline from the old anchor up to
                    // it is filled with the line joining them.
                    if ((k1 > prevK) & toggle) {
                        double YIIminus1 = Xi[ii - 1];
                        double k = (XL - YIIminus1) / (prevII - ii + 1);     // gradient between current point and last point with gradient k[i-1] != k[i]
                        double intercept = XL - (k * prevII);

                        for (long i = prevII; i < (ii - 1); ++i) {
                            s.bg[i] = (k * i) + intercept;
                        }

                        // The next segment starts at the new anchor and toggle is cleared to wait
                        // for the next dip.
                        prevII = (ii - 1);
                        XL = YIIminus1;
                        toggle = false;
                    }
                    prevK = k1;

                }
            }


            // right side
            XL = Xi[cnt - 1];
            // The right half mirrors the left, walking from the last sample down toward the
            // minimum with its own anchor.
            prevII = cnt - 1;
            toggle = false;
            // sample further
            for (int ii = cnt - 2; ii > (min_idx - 1); --ii) {
                double k2;           // gradient between current point and min_val point
                double YII = Xi[ii];

                // This final right segment ends at the minimum inclusive, so the two halves meet
                // there.
                if ((min_idx == ii)) {   // has min_val been reached ? -> simple calculation with k² = k
                    double k = (XL - YII) / (prevII - ii);     // gradient between current point and last point with gradient k[i-1] != k[i]
                    double intercept = XL - (k * prevII);

                    for (long i = prevII; i > (ii - 1); --i) {
                        s.bg[i] = (k * i) + intercept;
                    }
                    break;
                } else {                        // no a special cond
                    // Slopes on the right are measured as drop per step leftward, toward the
                    // minimum.
                    k2 = (XL - minVal) / (prevII - min_idx);
                    if ((ii == (cnt - 2))) {
                        prevK = k2;
                    }
                    // calculate k for the two sections
                    double k1 = (YII - minVal) / (ii - min_idx);
                    if ((k2 > k1)) {
                        toggle = true;
                    }

                    // Mirror of the left-side anchor step: the sample just right of the current
                    // point becomes the new anchor, and the baseline from the old anchor down to
                    // it is filled in.
                    if ((k1 > prevK) & toggle) {
                        double YIIplus1 = Xi[ii + 1];
                        double k = (XL - YIIplus1) / (prevII - ii - 1);     // gradient between current point and last point with gradient k[i-1] != k[i]
                        double intercept = XL - (k * prevII);

                        for (long i = prevII; i > (ii + 1); --i) {
                            s.bg[i] = (k * i) + intercept;
                        }
                        prevII = (ii + 1);
                        XL = YIIplus1;
                        toggle = false;
                    }
                    prevK = k1;
                }
            }
        }
        
    }
}
