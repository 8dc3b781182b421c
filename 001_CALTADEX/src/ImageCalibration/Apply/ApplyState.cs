using System.Linq;
using CALTADEX.ImageKit;
using CALTADEX.StateKit;
using CALTADEX.StateKit.Deprecated;
namespace CALTADEX.ImageCalibration.Apply;

public record ImageInfo(
    string File, 
    ImageMemory ImageMemory,
    Calibration? Calibration,   // null indicates calibration failed
    bool Selected,
    string Error
)
{
    /// <summary>
    /// Just the filename part of the path.
    /// </summary>
    public string Name => Path.GetFileName(File);

    /// <summary>
    /// True if Calibration was properly initialized
    /// </summary>
    public bool Calibrated => Calibration != null;
}

/// <summary>
/// Immutable record; every reducer branch returns a copy built with with-expressions.
/// </summary>
public record ApplyState(
    // Image files and results
    ImageInfo[] Images,
    // The master calibration being applied
    Calibration? MasterCalibration, 
    // The master calibration file we used
    string? MasterCalibrationFile,
    ImageMemory? MasterCalibrationImage
)
{
    /// <summary> True if we can apply the calibration </summary>
    public bool CanCalibrate => MasterCalibration != null && Images.Any(x => x.Selected);
}

public static class ApplyReducer
{
  public static ApplyState Reducer(ApplyState s, object action)
  {
    if (action is ApplyAction.AddImages add)
    {
      // Appends without deduplication, so adding the same file twice lists it twice.
      return s with { Images = s.Images.Concat(Infos(add.Files)).ToArray() };
    }
    else if (action is ApplyAction.MasterCalibration mc)
    {
      return s with
      {
        MasterCalibration = mc.Cal,
        MasterCalibrationFile = mc.FileName,
        MasterCalibrationImage = mc.Mem
      };
    }
    else if (action is ApplyAction.SetError se)
    {
      // An error clears the image's calibration but leaves it selected for a retry.
      return s with { Images = s.Images.Select((im, i) => i == se.Index ? im with { Error = se.Error, Calibration = null } : im).ToArray() };
    }
    else if (action is ApplyAction.Select sel)
    {
      // Index -1 or out of range matches no element and returns an unchanged copy.
      return s with { Images = s.Images.Select((im, i) => i == sel.Index ? im with { Selected = sel.Selected } : im).ToArray() };
    }
    else if (action is ApplyAction.SetCalibrated sc)
    {
      // A successful calibration deselects the image and clears any earlier error.
      return s with { Images = s.Images.Select((im, i) => i == sc.Index ? im with { Selected = false, Calibration = sc.Cal, Error = null } : im).ToArray() };
    }
    else
    {
      // Unknown actions return the same instance.
      return s;
    }
  }
  public static ImageInfo[] Infos(string[] files) => files.Select(f =>
  {
    ImageMemory mem = ImageIO.read(f);
    Calibration cal = Calibration.FromJSON(mem.JSONElement);
    // The image is preselected only when its file carries no readable calibration.
    return new ImageInfo(f, mem, cal, cal == null, null);
  }).ToArray();
}
