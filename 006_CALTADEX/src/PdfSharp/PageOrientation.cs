namespace PdfSharp
{
    /// <summary>
    /// Specifies the orientation of the page.
    /// </summary>
    public enum PageOrientation
    {
        /// <summary>
        /// Vertical page orientation.
        /// </summary>
        Portrait,

        /// <summary>
        /// Horizontal page orientation.
        /// </summary>
        Landscape,
    }
}
