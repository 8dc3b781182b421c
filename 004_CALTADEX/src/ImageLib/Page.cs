using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib
{
    /// <summary>
    /// Represents the image data for a Page or equivalent type of image container
    /// or dataset.  This is the smallest unit of representation associated with
    /// simple images - more complex structures combine one or more pages into an
    /// overall container.
    /// </summary>
    public sealed class Page
    {
        /// <summary>
        /// A name associated with the page, if any is stored with the data, or
        /// constructed otherwise.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Image width in pixels
        /// </summary>
        public int width { get; set; }
        /// <summary>
        /// Image height in pixels
        /// </summary>
        public int height { get; set; }
        /// <summary>
        /// The number of bits of storage in the raw data per image channel pixel
        /// (note that this may be distinct from the actual precision of the data, for
        /// instance, if the image is semi-bit aligned but some extra bits are included
        /// due to alignment)
        /// </summary>
        public int bitsPerSample { get; set; }
        /// <summary>
        /// The number of samples (channels) per pixel in the image - typically 1 for "grey" input
        /// images and 3 for color images.
        /// </summary>
        public int samplesPerPixel { get; set; }

        /// <summary>
        /// If present, this dictionary includes arbitrary extra data stored in the 
        /// container - tags from TIFF images, or other container metadata.
        /// </summary>
        public Dictionary<string, object> metadata { get; set; }
        /// <summary>
        /// Data for the pixels, may vary per page type and therefore
        /// is exposed as an Interface type and not parsed into the JSON response 
        /// object... a JSON array is probably an inefficient representation anyway, nor does
        /// all data obey the assumed layout (for instance the interleaving it assumes)
        /// </summary>
        [JsonIgnore]
        public IList<ushort> pixels { get; set; }
        /// <summary>
        /// Return the (integer)grey value of the pixel at the coordinates and channel(if data is color) requested.
        /// Returns -1 for coordinates outside the image.
        /// Libraries should construct comparable versions of this method to operate entirely natively, as
        /// they will run more efficiently since they will be strongly typed for the underlying data values.
        /// </summary>
        /// <param name="x">x-coordinate of the pixel sought</param>
        /// <param name="y">y-coordinate of the pixel sought</param>
        /// <param name="c">Color channel, 0 for grey data, color pixels 0=red 1=green 2=blue</param>
        /// <returns>The integer grey value of the channel at that pixel offset</returns>
        public int grey(int x, int y, int c)
        {
            // Out-of-bounds coordinates give -1 so callers can tell them apart from a real grey 0.
            if(x<0 || y < 0 || x>=width || y>=height) return -1;  
            // Layout is row-major with channels interleaved: at width 10 and 3 samples, pixel
            // (2,1) channel 1 is index 30+6+1 = 37.
            var i = (y * width * samplesPerPixel) + (x * samplesPerPixel) + c;
            // An index past the pixel data, e.g. from a c beyond samplesPerPixel, yields 0 rather
            // than throwing.
            return (i >= 0 && i < pixels.Count ? pixels[i] : 0);
        }

        /// <summary>
        /// Maximum pixel intensity value in this page (black/lowest=0), per bits per sample.
        /// (for ease of computation, if the user actually stores fewer bits than the image
        /// uses, the calculation here does not account for that.  This should rarely
        /// happen in practice)
        /// </summary>
        public ushort greyUpperBound => (ushort)(Math.Pow(2, this.bitsPerSample) - 1);
        /// <summary>
        /// Maximum pixel <em>intensity</em> value as calculated by the associated Calibration
        /// object - this can differ from the max grey value depending on image and instrument
        /// types.
        /// </summary>
        public double maxValue => calibration==null ? greyUpperBound : calibration.max;
        /// <summary>
        /// Minimum pixel <em>intensity</em> value in this page
        /// </summary>
        public double minValue => calibration==null ? 0 : calibration.min;
        /// <summary>
        /// Scale in millimeters of the horizontal size of a pixel in this image, as best we can determine.
        /// </summary>
        public double mmscalex { get; set; }
        /// <summary>
        /// Scale in millimeters of the vertical size of a pixel in this image, as best we can determine.
        /// </summary>
        public double mmscaley { get; set; }

        /// <summary>
        /// Returns the color channel value of the pixel at the coordinates specified, after
        /// conversion with the contained calibration implementation.  
        /// Returns NaN for coordinates outside the image.  Libraries should construct comparable
        /// versions of this method to skip contained indirections - note however that in C#
        /// they should be similarly performed since all classes here are sealed.
        /// </summary>
        /// <param name="x">x-coordinate of the pixel sought</param>
        /// <param name="y">y-coordinate of the pixel sought</param>
        /// <param name="c">Color channel, 0 for grey data, color pixels 0=red 1=green 2=blue</param>
        /// <returns>The calibrated intensity value of the channel at that pixel offset</returns> 
        public double intensity(int x, int y, int c)
        {
            // Needs a calibration assigned; with none, any in-bounds pixel throws
            // NullReferenceException.
            var px = grey(x, y, c);
            return px >= 0 ? calibration!.lookup(px) : Double.NaN; 
        }
        /// <summary>
        /// Returns the color channel value of the pixel at the coordinates specified, after
        /// conversion with the contained calibration implementation.  
        /// Returns NaN for a negative grey value.  Libraries should construct comparable
        /// versions of this method to skip contained indirections - note however that in C#
        /// they should be similarly performed since all classes here are sealed.
        /// </summary>
        /// <param name="pixelg">Gray value of the pixel</param>
        /// <returns>The calibrated intensity value of the channel at that pixel offset</returns>
        public double intensity(int pixelg)
        {
            return pixelg >= 0 ? calibration!.lookup(pixelg) : Double.NaN;
        }

        /// <summary>
        /// Container for all logic to map pixel float values (intensities) to
        /// higher-precision and possibly semi-empirical values that quantify
        /// the information in the picture.
        /// </summary>
        public ICalibration? calibration { get; set; }
    }
}
