namespace CALTADEX.ImageKit
{
   # region Interpolation (Enum)

   /// <summary>
   /// Specifies the interpolation method used by IPL for resize and rotate operations. 
   /// </summary>
   public enum Interpolation {
      /// <summary>Nearest-neighbor (fastest, but lower quality).</summary>
      NearestNeighbor,

      /// <summary>Bi-linear (slightly slower than NearestNeighbor).</summary>
      Linear,

      /// <summary>Bi-cubic.</summary>
      Cubic,
   }

   #endregion
}
