namespace CALTADEX.ImageKit.Internal
{
   #region Delegates

   /// <summary>
   /// Represents the transfer function of a color look-up-table.
   /// </summary>
   public delegate double CalibrationFunction(int raw);

   #endregion
}
