using CALTADEX.ImageKit;

namespace CALTADEX.ImageCalibration.Apply.ApplyAction;

/// <summary>
/// Used to persist image calibration checkbox settings throughout the apply calibration phase.
/// </summary>
/// <param name="Index">The image index in the list of images to calibrate.</param>
/// <param name="Selected">A boolean representing whether or not the image is selected for calibration.</param>
public record Select(int Index, bool Selected);

/// <summary>
/// Used to persist an image calibration status during the apply calibration phase.
/// </summary>
/// <param name="Index">The image index in the list of images to calibrate.</param>
/// <param name="Cal">The calibration written into the image.</param>
public record SetCalibrated(int Index, Calibration Cal);

/// <summary>
/// Used to persist a calibration error that occurred on an image calibration during the apply calibration phase.
/// </summary>
/// <param name="Index">The image index in the list of images to calibrate.</param>
/// <param name="Error">The error that occurred during calibration.</param>
public record SetError(int Index, string Error);

public record AddImages(string[] Files);

public record MasterCalibration(
    string FileName, 
    ImageMemory Mem,
    Calibration Cal
);
