namespace CALTADEX.ImageLib
{
    /// <summary>
    /// "Zero" calibration - no true calibration, just return
    /// the grey value
    /// </summary>
    public class ZeroCal : ICalibration
    {
        public string unit => "Intensity";

        public double min => 0;

        public double max { get; private set; }

        public IDictionary<string, string> metadata { get; private set; }

        /// <summary>
        /// max is the largest grey value the caller expects, e.g. 255 for 8-bit data, and is
        /// reported as the calibrated maximum unchanged.
        /// </summary>
        public ZeroCal(int max)
        {
            this.max = max;
            this.metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Identity mapping: grey 200 yields 200.0.
        /// </summary>
        public double lookup(int i)
        {
            return 1.0 * i;
        }
    }
}
