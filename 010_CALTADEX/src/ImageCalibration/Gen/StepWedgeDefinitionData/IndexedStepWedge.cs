namespace CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData;

/// <summary>
/// A wedge with its position in the wedge list (State.NumberedWedges).
/// </summary>
internal class IndexedStepWedge
{
    public int Index { get; set; }
    public CalibrationMap Wedge { get; set; }
}
