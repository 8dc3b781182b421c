using System;

namespace CALTADEX.ImageKit.Internal
{
   #region Compression (Enum)

   /// <summary>
   /// Specifies the types of compression supported by TLImage.
   /// </summary>
   internal enum Compression {
      /// <summary>Unknown compression type.</summary>
      Unknown,

      /// <summary>None.</summary>
      None,

      /// <summary>Lempel-Ziv-Welch (LZW).</summary>
      Lzw,

      /// <summary>Horizontal differential plus LZW compression.</summary>
      LzwHorizontalDiff,
   }

   #endregion
}
