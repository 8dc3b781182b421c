namespace PdfSharp.Drawing
{
    /// <summary>
    /// Represents the target context of an XGraphics object.
    /// </summary>
    internal enum XGraphicTargetContext
    {
        /// <summary>
        /// A real XGraphics object attached to a System.Drawing.Graphics.
        /// </summary>
        GDI = 1,

        /// <summary>
        /// A real XGraphics object attached to a WPF drawing context.
        /// </summary>
        WPF = 2
    }
}
