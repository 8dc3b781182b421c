/*
 * Immutable record of calibration generator state: the calibration, a read-only flag, the sidebar
 * choice, optional GxP metadata, available wedges and image path. InitialState starts editable on
 * the "chart" sidebar with nothing loaded.
 */
using System.IO;
using CALTADEX.ImageCalibration;
using CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData;

namespace CALTADEX.ImageCalibration.Gen;

public record GenState(Calibration Calibration, bool ReadOnly, string Sidebar, GxPMetadata GxPMetadata, 
    CalibrationMap[] AvailableWedges, string ImagePath) 
{
    public static GenState InitialState() => new(
        Calibration.Empty(),
        ReadOnly: false, Sidebar: "chart",
        GxPMetadata: null, AvailableWedges: System.Array.Empty<CalibrationMap>(), ImagePath: null
    );
    
    public bool NotReadOnly => !ReadOnly;
    /// <summary>
    /// GxP mode exists exactly when metadata is present, so the initial state starts outside GxP.
    /// </summary>
    public bool GxP => GxPMetadata != null;
    public bool NotGxP => !GxP;

    /// <summary>
    /// Path.GetFileName returns null for a null path, so this stays null until ImagePath is set.
    /// </summary>
    public string ImageFile => Path.GetFileName(ImagePath);
}
