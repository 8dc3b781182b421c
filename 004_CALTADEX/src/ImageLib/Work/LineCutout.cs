/*
 * Holds a pixel byte buffer together with its width and height.
 */
namespace CALTADEX.ImageLib.Work
{
    public class LineCutout
    {
        public byte[] pixels { get; set; }
        public uint w { get; set; }
        public uint h { get; set; }
    }
}
