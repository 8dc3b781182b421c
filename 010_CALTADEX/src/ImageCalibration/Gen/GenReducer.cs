/*
 * Computes the next GenState from the current state and an action by returning a modified copy
 * through with-expressions, so the input state is never changed; actions of any other type return
 * the state as given.
 */
using System;
using System.Drawing;

namespace CALTADEX.ImageCalibration.Gen;

public static class GenReducer
{
    /// <summary>
    /// Changing the image or the chosen wedge clears the placed application points, and a new list
    /// of available wedges resets the whole calibration to Calibration.Empty().
    /// </summary>
    public static GenState Reducer(GenState s, object action) =>
        action switch
        {
            GenAction.ImagePath ap => s with { ImagePath = ap.Path, Calibration = s.Calibration with { Application = Array.Empty<Point>() } },
            GenAction.AvailableWedges aw => s with { AvailableWedges = aw.Wedges, Calibration = Calibration.Empty() },
            GenAction.WedgeApplication wa => s with { Calibration = s.Calibration with { Application = wa.Application } },
            GenAction.Sidebar sb => s with { Sidebar = sb.SidebarName },
            GenAction.CurveType ct => s with { Calibration = s.Calibration with { CurveType = ct.Curve } },
            GenAction.UseWedge uw => s with { Calibration = s.Calibration with { Map = uw.Wedge, Application = Array.Empty<Point>() } },
            _ => s
        };
}
