namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies how a newly drawing clipped by an existing clip region is combined with the existing clip region.
    /// </summary>
    public enum XCombineMode
    {
        /// <summary>
        /// The new clipping region replaces the existing one.
        /// </summary>
        Replace,

        /// <summary>
        /// The new clipping region is an intersection between the current clipping region and the existing region.
        /// </summary>
        Intersect,

        /// <summary>
        /// The new clipping region is a union between the current clipping region and the existing region.
        /// </summary>
        Union,

        /// <summary>
        /// The new clipping region is an XOR combination between the current clipping region and the existing region.
        /// </summary>
        Xor,

        /// <summary>
        /// The existing region is excluded from the new clipping region. The current drawing can
        /// only be performed in the remaining area of the current clipping region.
        /// </summary>
        Exclude,

        /// <summary>
        /// Each new clipping region area is combined with the existing region area by using a Boolean OR operator.
        /// The current drawing can only be performed in the remaining area of the current clipping region.
        /// </summary>
        Complement
    }
}
