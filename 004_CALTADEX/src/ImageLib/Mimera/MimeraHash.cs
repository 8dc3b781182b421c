using System.Security.Cryptography;
using CALTADEX.ImageLib.TIFF;

namespace CALTADEX.ImageLib.Mimera
{
    /// <summary>
    /// The 32-byte checksum that some instrument TIFFs carry in tag 65280. It is the SHA-256 of the
    /// whole file with those 32 bytes zeroed, which is how TIFF.IO.write fills it.
    /// </summary>
    public static class MimeraHash
    {
        public enum Verification { None, NotVerified, Verified, NotApplicable }

        /// <summary>Hash of the stream from its current position to the end.</summary>
        public static byte[] hash(Stream stream) => SHA256.HashData(stream);

        /// <summary>
        /// NotApplicable when page 0 has no hash tag; else Verified when the stored bytes equal the
        /// hash of the file with them zeroed.
        /// </summary>
        public static Verification verify(Page page0, string path)
        {
            if (!page0.metadata.ContainsKey(((int)TagID.MimeraHash).ToString()))
                return Verification.NotApplicable;
            long loc = Convert.ToInt64(page0.metadata[((int)TagID.MimeraHashLocation).ToString()]);
            byte[] file = File.ReadAllBytes(path);
            byte[] stored = file.AsSpan((int)loc, 32).ToArray();
            Array.Clear(file, (int)loc, 32);
            return hash(new MemoryStream(file)).AsSpan().SequenceEqual(stored) ? Verification.Verified : Verification.NotVerified;
        }
    }
}
