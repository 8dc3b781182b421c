using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// Calibration implementation used for Molecular Dynamics
    /// (aka "Affinity") image data and Cytiva instruments.
    /// All it does is apply a scaling factor, with the possibility
    /// of also squaring the grey value for newer Cytiva instruments
    /// </summary>
    public class MolecularDynamicsCal : ICalibration
    {
        private readonly double scale;
        private readonly bool sqroot;
        private readonly int maxgrey;
        /// <summary>
        /// When sqroot is true (the file holds the square roots of the values) the grey value is
        /// squared before scaling.
        /// </summary>
        public MolecularDynamicsCal(int maxgrey, bool sqroot, double scale) {
            this.scale = scale;
            this.maxgrey = maxgrey;
            this.sqroot = sqroot;
        }
        public string unit => "COUNTS";

        public double min => 0;

        /// <summary>
        /// With maxgrey 65535, sqroot true and scale 1e-4, max is 65535 * 65535 * 1e-4, about
        /// 429483.
        /// </summary>
        public double max => lookup(maxgrey);

        /// <summary>
        /// A new empty dictionary is returned on every access, so additions to it are never kept.
        /// </summary>
        public IDictionary<string, string> metadata => new Dictionary<string,string>();

        public double lookup(int i)
        {
            // Example: i 100, scale 0.5 gives 50 linear or 5000 squared.
            return (double)i * (sqroot ? i : 1) * scale;
        }
    }
}
