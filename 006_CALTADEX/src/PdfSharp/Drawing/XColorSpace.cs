namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies the ColorSpace used for anti aliasing.
    /// </summary>
    public enum XColorSpace
    {
        /// <summary>
        /// Anti aliasing with alpha value.
        /// </summary>
        Rgb,

        /// <summary>
        /// Anti aliasing without alpha value.
        /// </summary>
        Cmyk,

        /// <summary>
        /// Anti aliasing with gray values.
        /// </summary>
        GrayScale,
    }
}
