using System.IO.Compression;

namespace CALTADEX.ImageLib.TIFF.Internal
{
    /// <summary>
    /// Decompressing stream over one LZW strip (TIFF compression 5), read from the current position
    /// of the inner stream; the decoder is the one the 008 TIFF reader uses.
    /// </summary>
    internal sealed class LZW : CALTADEX.ImageKit.Internal.LzwCompressionStream
    {
        public LZW(Stream stream) : base(stream, CompressionMode.Decompress) { }
    }
}
