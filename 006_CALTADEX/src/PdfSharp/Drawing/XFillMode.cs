namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies how the interior of a closed path is filled. Fill mode is not prescribed by the PDF specification
    /// but specified by GraphicsPath in GDI+ and GraphicsPath in WPF.
    /// </summary>
    public enum XFillMode
    {
        /// <summary>
        /// Selects the alternate fill rule to determine the interior of the path.
        /// </summary>
        Alternate,

        /// <summary>
        /// Selects the winding fill rule to determine the interior of the path.
        /// </summary>
        Winding,
    }
}
