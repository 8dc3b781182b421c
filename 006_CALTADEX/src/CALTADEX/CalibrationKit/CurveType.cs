using System;

namespace CALTADEX.CalibrationKit
{
   #region CurveType (Enum)

   /// <summary>
   /// Enumerates the curve-fitting functions supported by the CurveFitter class.
   /// </summary>
   public enum CurveType {
      /// <summary>Straight line curve fit.</summary>
      STRAIGHT_LINE,

      /// <summary>Second-order polynomial curve fit.</summary>
      POLY2,

      /// <summary>Exponential model : y = a*exp(b*x).</summary>
      EXPONENTIAL = 4,

      /// <summary>Power model: y = a*x^b.</summary>
      POWER = 5,

      /// <summary>Log model: y = a + b*ln(x).</summary>
      LOG = 6,

      /// <summary>Rodbard's pH model: 
      /// <br/>y = d+((a-d)/(1 + (x/c)^b))</summary>
      RODBARD = 7,

      /// <summary>Gamma-variate model: 
      /// <br/>y = a*(x-b)^c*exp(-d*(x-b))</summary>
      GAMMA_VARIATE = 8,

      /// <summary>Log model with intercept set to 0: y = b*ln(x)</summary>
      LOG2 = 9,

      /// <summary>Similar to Rodbard, but y asymptote is fixed at 1:
      /// <br/>y = 1+((a-1)/(1 + (x/c)^b))</summary>
      RODBARD2 = 10,

      /// <summary>Exponential model with offset: y = a*(exp(b*x)-1)</summary>
      EXP_WITH_OFFSET,

      /// <summary>Gaussian: y = a*exp(-(x-b)^2/(2*c^2)) + d</summary>
      GAUSSIAN = 12,

      /// <summary>Exponential recovery: y = a*(1-exp(-b*x))</summary>
      EXP_RECOVERY = 13,
   }

   #endregion
}
