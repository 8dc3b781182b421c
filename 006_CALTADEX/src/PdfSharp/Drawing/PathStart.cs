/*
 * Three ways to treat a path's first point, numbered zero to two.
 */
namespace PdfSharp.Drawing
{
    enum PathStart
    {
        MoveTo1st,
        LineTo1st,
        Ignore1st,
    }
}
