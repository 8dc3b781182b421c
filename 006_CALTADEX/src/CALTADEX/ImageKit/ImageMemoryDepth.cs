namespace CALTADEX.ImageKit
{
   #region ImageMemoryDepth (Enum)

   /// <summary>
   /// Specifies the bit depth of images stored in memory. This enumeration can 
   /// have the following values:
   /// <br/><br/>
   /// <table border="1" cellspacing="0" cellpadding="3">
   /// <tr>
   /// <th>ImageType</th><th>Description</th>
   /// </tr>
   /// <tr>
   /// <td style="font-family: Courier New, Courier, mono">EightBit</td>
   /// <td>8-bit unsigned integer</td>
   /// </tr>
   /// <tr>
   /// <td style="font-family: Courier New, Courier, mono">SixteenBit</td>
   /// <td>16-bit unsigned integer</td>
   /// </tr>
   /// </table>
   /// </summary>
   public enum ImageMemoryDepth  {
      /// <summary>An invalid bit depth value.</summary>
      Invalid = 0,

      /// <summary>8-bit unsigned-integer pixels.</summary>
      EightBit = 8,

      /// <summary>16-bit unsigned-integer pixels.</summary>
      SixteenBit = 16,

      /// <summary>The name TiffReader uses for SixteenBit.</summary>
      TwoBytes = SixteenBit,

      /// <summary>The name ApplyCal uses for EightBit.</summary>
      UInt8 = EightBit,
   }

   #endregion
}
