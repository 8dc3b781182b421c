namespace CALTADEX.ImageCalibration
{
	/// <summary>
	/// The curve a calibration fits; each value is the CurveFitter fit code (the numbers of
	/// CALTADEX.CalibrationKit.CurveType).
	/// </summary>
	public enum CurveType
	{
		StraitLine = 0,
		Poly2 = 1,
		Exponential = 4,
		Power = 5,
		Log = 6,
		Rodbard = 7,
		GammaVariate = 8,
		Log2 = 9,
		Rodbard2 = 10,
		ExpWithOffset = 11,
		Gaussian = 12,
		ExpRecovery = 13,
	}
}
