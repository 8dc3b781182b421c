/*
 * Wraps single values in distinct immutable records, giving each payload its own type with value
 * equality.
 */
using System.Drawing;

namespace CALTADEX.ImageCalibration.Gen.GenAction
{
    public record ImagePath(string Path);
    public record AvailableWedges(CalibrationMap[] Wedges);
    public record WedgeApplication(Point[] Application);
    public record Sidebar(string SidebarName);
    /// <summary>
    /// Fully qualified because this record's own name would otherwise shadow the outer CurveType
    /// type.
    /// </summary>
    public record CurveType(CALTADEX.ImageCalibration.CurveType Curve);
    public record UseWedge(CalibrationMap Wedge);
}
