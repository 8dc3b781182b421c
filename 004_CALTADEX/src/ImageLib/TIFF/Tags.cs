using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// Process-wide switch; changing it affects every later read.
    /// </summary>
    public static class Mode
    {
        /// <summary>
        /// Indicates if files without "TIFF" extension
        /// should be attempted as ordinary tiffs or as 
        /// "GEL" mode tiffs (with a custom tag indicating the offsets as the
        /// only page data - because GEL mode contains only one page).
        /// </summary>
        public static bool ParseGEL { get; set; } = false;
    }

    public static class TiffTypeSize
    {
        /// <summary>
        /// Size in bytes of one value of the type; 0 for any type not listed.
        /// </summary>
        public static int forType(TiffType t)
        {
            switch (t)
            {
                case TiffType.ascii: return 1;
                case TiffType.@byte: return 1;  //byte is 1
                case TiffType.dword: return 4;  // double word is 4
                // A rational is two 32-bit integers, numerator and denominator.
                case TiffType.rational: return 8; 
                case TiffType.word: return 2;  // word is 2
                case TiffType.undefine: return 1;//  these are all variable sized
                default: return 0; 
            }
        }
    }
}
