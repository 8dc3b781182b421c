/*
 * Renders one or more project logs as a landscape A4 PDF table, with one row per logged event, on
 * a background task. The local functions share the document, current page, page counter and
 * vertical cursor y. addPage draws each page's footer (generating user, page number, time) and
 * shrinks the client area above it. addHeaders resets y and draws the title and column headings.
 * Rows advance y by their tallest cell, and once y reaches the client area's bottom a new page
 * with fresh headings begins.
 */
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using CALTADEX.GxP.Lib;
using PdfSharp;

namespace CALTADEX.GxP.Client
{
    public static class OutputPDF
    {
        public static Task<PdfDocument> projectHistory( string generatorUser, GxPProjectLog log )
        {
            // A single log is rendered as a one-element list, with the project's name in the
            // title.
            return projectsHistory(generatorUser, [log], "GxP Project Log: " + log.project.name);
        }
        public static Task<PdfDocument> projectsHistory( string generatorUser, GxPProjectLog[] projects, string title ) {
            return Task.Run(() =>
            {
                PdfDocument doc = new();
                int pageIndex = 0;
                const int marginSize = 30;

                Dictionary<string,string> projectMap = [];

                foreach (var log in projects) {
                    // Add throws on a repeated project id, and the row lookup below throws if an
                    // event's projectID belongs to none of the given logs. Either exception faults
                    // the returned task.
                    projectMap.Add(log.project.id, log.project.name);
                }

                var fontFamily = "Arial Unicode MS";
                var footerFont = new XFont(fontFamily, 6, XFontStyleEx.Regular);
                var headerFont = new XFont(fontFamily, 14, XFontStyleEx.Regular);
                var rowFont = new XFont(fontFamily, 7, XFontStyleEx.Regular);
                var columnHeaderFont = new XFont(fontFamily, 9, XFontStyleEx.Bold);
                var columnHeaders = new string[] {"project", "rev", "user", "operation", "timestamp", "notes" };
                // The widths are fractions of the client-area width and add up to 1.0. On A4
                // landscape (about 842 points wide, less two 30-point margins, so 782) the notes
                // column gets 0.4 × 782 ≈ 313 points.
                var columnWidths = new double[] { .2, .035, .15, .115, .1, .4 };

                var page = addPage();
                double y = 0;
                addHeaders();

                foreach (var log in projects) {
                    foreach (var p in log.log) {
                        // Tags PerformIntegration events whose notes mention "ReadOnly" with "(RO)" in
                        // the operation column.
                        var readOnlyTag = p.operation==GxPProjectEvent.PerformIntegration && p.notes.Contains("ReadOnly") ? " (RO)" : "";
                        // The user is cut to 32 characters and the notes to 100, and fitText then
                        // trims each cell further to fit its column. The revision number is
                        // derived from the event's place in its own log.
                        var row = new string[] { projectMap[p.projectID], RevisionNumberCalculator.revisionNo(log.log, p).ToString(), elipsesAt(32, p.user), p.operation.ToString()+readOnlyTag, p.timestamp.ToString("g"), elipsesAt(100, p.notes) };
                        page.ctx.DrawLine(XPens.LightGray, page.clientArea.X1, y+2, page.clientArea.X2, y + 2);
                        // Advances past the tallest cell plus 4 points of row spacing.
                        y += drawRow(page, rowFont, row, columnWidths, y).Height + 4;
                        // The overflow test runs after a row is drawn, and addHeaders resets y to
                        // the new page's top.
                        if (y >= page.clientArea.Y2) {
                            page = addPage();
                            addHeaders();
                        }
                    }
                }

                return doc;

                // pageIndex is zero-based and post-incremented, so the footer shows index+1. The
                // client-area bottom sits the margin plus the tallest of the three footer texts
                // above the page edge.
                page_t addPage()
                {
                    page_t p = new()
                    {
                        page = doc.AddPage(),
                        index = pageIndex++,
                    };
                    p.page.Size = PageSize.A4;
                    p.page.Orientation = PageOrientation.Landscape;
                    p.ctx = XGraphics.FromPdfPage(p.page);

                    var footerPageNo = $"page {p.index+1}";
                    // The time is taken for each page as it is added.
                    var footerTimestamp = $"{DateTime.Now:g}";
                    var footerPageNoSize = p.ctx.MeasureString(footerPageNo, footerFont);
                    var footerTimestampSize = p.ctx.MeasureString(footerTimestamp, footerFont);
                    var footerHeight = new[] {
                        footerPageNoSize.Height,
                        footerTimestampSize.Height,
                        p.ctx.MeasureString(generatorUser, footerFont).Height
                    }.Max();
                    p.clientArea = new PdfRectangle(new XPoint(marginSize, marginSize), new XPoint(p.page.Width.Point - marginSize, p.page.Height.Point - (marginSize + footerHeight)));
                    p.ctx.DrawString(generatorUser, footerFont, XBrushes.Black, new XPoint(marginSize, p.page.Height - marginSize));
                    p.ctx.DrawString(footerPageNo, footerFont, XBrushes.Black, new XPoint((p.clientArea.X1+p.clientArea.X2)/2 - footerPageNoSize.Width/2, p.page.Height - marginSize));
                    p.ctx.DrawString(footerTimestamp, footerFont, XBrushes.Black, new XPoint(p.clientArea.X2-footerTimestampSize.Width, p.page.Height - marginSize));
                    return p;
                }

                // Draws the title, a black rule 3 points below it, then the column headings
                // followed by a 5-point gap, leaving y just below the headings.
                void addHeaders() {
                    y = page.clientArea.Y1;
                    y += drawText(page, headerFont, title, page.clientArea.X1, y).Height;
                    page.ctx.DrawLine(XPens.Black, page.clientArea.X1, y+3, page.clientArea.X2, y + 3);
                    y += drawRow(page, columnHeaderFont, columnHeaders, columnWidths, y).Height + 5;
                }
            });
        }

        /// <summary>
        /// Groups a page with its drawing context, its usable client rectangle and its zero-based
        /// index.
        /// </summary>
        private class page_t {
            public PdfPage page { get; set; }
            public PdfRectangle clientArea { get; set; }
            public int index { get; set; }
            public XGraphics ctx { get; set; }
        }

        /// <summary>
        /// Longer strings keep their first maxLength characters plus "...", so a 40-character user
        /// name with maxLength 32 becomes 35 characters.
        /// </summary>
        static string elipsesAt(int maxLength, string s) {
            if (s.Length <= maxLength) {
                return s;
            }
            else {
                return s.Substring(0, maxLength)+"...";
            }
        }

        /// <summary>
        /// Removes one trailing character at a time, trimming whitespace, and measures the text
        /// with a single "…" appended until it fits the rectangle's width. Text that already fits
        /// is returned unchanged.
        /// </summary>
        static string fitText(page_t p, XFont font, XRect rect, string input) {
            string output = input;

            var sz = p.ctx.MeasureString(input, font);
            if (sz.Width > rect.Width) {
                var txt = input;
                do {
                    txt = txt[..^1].Trim(); // left(n-1);
                    sz = p.ctx.MeasureString(txt+"…", font);
                } while (sz.Width > rect.Width);
                output = txt+"…";
            }

            return output;
        }

        /// <summary>
        /// Returns the measured size so the caller can move its cursor down by the text height.
        /// </summary>
        static XSize drawText(page_t p, XFont font, string s, double xpos, double ypos) {
            var sz = p.ctx.MeasureString(s, font);
            p.ctx.DrawString(s, font, XBrushes.Black, xpos, ypos);
            return sz;
        }

        /// <summary>
        /// Each cell's width is its fraction times the client-area width, and cells are placed left
        /// to right from X1. The returned size spans the whole client width and has the height of
        /// the tallest cell.
        /// </summary>
        static XSize drawRow(page_t p, XFont font, string[] cols, double[] colwidths, double ypos) {
            if (cols.Length > colwidths.Length) { throw new ApplicationException("too few column widths supplied"); }
            var rowHeights = cols
                .Select(c => p.ctx.MeasureString(c, font).Height)
                .ToArray();
            var rowWidths = colwidths
                .Select(w => w * p.clientArea.Width)
                .ToArray();
            var maxHeight = rowHeights.Max();
            var xpos = p.clientArea.X1;
            for (int i=0; i<cols.Length; i++) {
                var x2 = xpos + rowWidths[i];
                var y2 = ypos + rowHeights[i];
                var fitted = fitText(p, font, XRect.FromLTRB(xpos, ypos, x2, y2), cols[i]);
                p.ctx.DrawString(fitted, font, XBrushes.Black, xpos, ypos);
                xpos = x2;
            }
            return new XSize(p.clientArea.Width, maxHeight);
        }
    }
}
