namespace CALTADEX.ImageLib
{
    /// <summary>
    /// An implementation of <see cref="ICalibration"/> that uses a
    /// lookup table containing calibration values for all
    /// possible grey values
    /// </summary>
    public class LookupCal : ICalibration
    {
        private double[] vals { get; init; }

        /// <summary>
        /// The table is indexed directly by grey value, so it needs one entry per possible grey
        /// value; an empty array makes Min() throw here.
        /// </summary>
        public LookupCal(double[] vals) {
            this.vals = vals;
            this.min = vals.Min(); this.max = vals.Max();
            metadata = new Dictionary<string, string>();
        }

        public string unit => "OD";

        public double min { get; init; }

        public double max { get; init; }

        public IDictionary<string, string> metadata { get; }

        /// <summary>
        /// Grey values outside the table's length throw IndexOutOfRangeException rather than being
        /// clamped.
        /// </summary>
        public double lookup(int i)
        {
            return vals[i];
        }
    }
}
