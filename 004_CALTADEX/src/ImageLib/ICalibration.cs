namespace CALTADEX.ImageLib
{
    /// <summary>
    /// Maps a page's grey values to calibrated intensities in some unit.
    /// </summary>
    public interface ICalibration
    {
        string unit { get; }
        double min { get; }
        double max { get; }
        IDictionary<string, string> metadata { get; }
        double lookup(int i);
    }
}
