namespace CALTADEX.ImageJ
{
   /// <summary>
   /// Each implementation fixes the length and order of parms.
   /// </summary>
   public interface UserFunction 
   {
      /** User function (parms: parameters, x: free variable). */
      double userFunction(double[] parms, double x);
   }
}
