using System;

namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// Exception thrown for any issue arising while reading or parsing TIFF data,
    /// e.g. a tag value that does not have the expected type.
    /// </summary>
    public class TiffReadException : Exception
    {
        /// <summary>
        /// Raised by the Tag accessors when a value's stored type does not fit the form requested.
        /// </summary>
        public TiffReadException() : base("Tiff Read Exception")
        {
        }
        public TiffReadException(String message) : base(message)
        {
        }

        public TiffReadException(String message, Exception inner) : base(message, inner)
        {
        }
    }
}
