/*
 * Lists four font metrics, numbered zero to three by declaration order.
 */
namespace PdfSharp.Drawing
{
    enum GWV
    {
        GetCellAscent,
        GetCellDescent,
        GetEmHeight,
        GetLineSpacing,
    }
}
