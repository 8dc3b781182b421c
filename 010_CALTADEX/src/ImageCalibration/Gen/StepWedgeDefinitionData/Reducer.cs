using System;
using System.Linq;

namespace CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData;

/// <summary>
/// The reducer of the StepWedgeDefinitions window. Selecting an index outside the list leaves no
/// active wedge; a new wedge is appended and selected; deleting the selected wedge ends its edit.
/// </summary>
internal static class Reducer
{
    public static State Apply(State s, object action) =>
        action switch
        {
            ActionSelectWedge a => Select(s, a.Index),
            ActionNewWedge => Select(s with { Wedges = s.Wedges.Append(CalibrationMap.Empty() with { Name = "New Wedge" }).ToArray() }, s.Wedges.Length),
            ActionDeleteWedge a =>
                s with
                {
                    Wedges = s.Wedges.Where((_, i) => i != a.Index).ToArray(),
                    SelectedWedgeIndex = a.Index == s.SelectedWedgeIndex ? -1 : a.Index < s.SelectedWedgeIndex ? s.SelectedWedgeIndex - 1 : s.SelectedWedgeIndex,
                    ActiveWedge = a.Index == s.SelectedWedgeIndex ? null : s.ActiveWedge
                },
            ActionApplyEdits a =>
                s with { Wedges = s.Wedges.Select((w, i) => i == a.Index ? a.Wedge : w).ToArray() },
            _ => s
        };

    static State Select(State s, int index) =>
        index >= 0 && index < s.Wedges.Length
            ? s with { SelectedWedgeIndex = index, ActiveWedge = new EditableWedge(s.Wedges[index]) }
            : s with { SelectedWedgeIndex = -1, ActiveWedge = null };
}
