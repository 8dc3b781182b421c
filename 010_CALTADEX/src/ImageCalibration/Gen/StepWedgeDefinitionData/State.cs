/*
 * Immutable wedge-list state, where a non-null ActiveWedge means a wedge is being edited, plus
 * small action records for selecting, adding and deleting wedges.
 */
using System;
using System.Linq;

namespace CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData;

internal record State(
    CalibrationMap[] Wedges,
    int SelectedWedgeIndex,
    EditableWedge? ActiveWedge)
{
    public bool Editing => ActiveWedge != null;
    public bool NotEditing => ActiveWedge == null;

    /// <summary>
    /// Pairs each wedge with its array position, so three wedges get indices 0, 1 and 2, and builds
    /// a new array on every read.
    /// </summary>
    public IndexedStepWedge[] NumberedWedges =>
        Wedges
            .Select((w, i) => new IndexedStepWedge
            {
                Index = i,
                Wedge = w
            })
            .ToArray();
}

internal record ActionSelectWedge(int Index);
internal record ActionNewWedge();
internal record ActionDeleteWedge(int Index);
