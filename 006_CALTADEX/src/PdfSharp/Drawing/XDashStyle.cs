namespace PdfSharp.Drawing
{
    /// <summary>
    /// Specifies the line style used to draw a line.
    /// </summary>
    public enum XDashStyle
    {
        /// <summary>
        /// A line with no dashes.
        /// </summary>
        Solid,

        /// <summary>
        /// Specifies a line consisting of dashes.
        /// </summary>
        Dash,

        /// <summary>
        /// Specifies a line consisting of dots.
        /// </summary>
        Dot,

        /// <summary>
        /// Specifies a line consisting of a repeating pattern of dash-dot.
        /// </summary>
        DashDot,

        /// <summary>
        /// Specifies a line consisting of a repeating pattern of dash-dot-dot.
        /// </summary>
        DashDotDot,

        /// <summary>
        /// Specifies a user-defined custom dash pattern.
        /// </summary>
        Custom,
    }
}
