namespace CALTADEX.ImageKit
{
   #region Filter (Enum)

   /// <summary>
   /// Identifies IPL filters that can be applied to pixel data. 
   /// </summary>
   public enum IplFilter {
      /// <summary>No filter.</summary>
      None,

      /// <summary>Sobel (detect edges in the vertical dimension only).</summary>
      SobelVerticalThree = 2,

      /// <summary>Sobel (detect edges in the horizontal dimension only).</summary>
      SobelHorizontalThree = 3,

      /// <summary>5x5 Gaussian low-pass filter.</summary>
      GaussianFive = 7,
   }

   #endregion
}
