namespace CALTADEX.ImageCalibration
{
	/// <summary>
	/// Represents a calibration map.
	/// </summary>
	/// <param name="Name">The name of the calibration map.</param>
	/// <param name="Steps">The array of steps in the calibration map.</param>
	/// <param name="UnitName">The name of the unit used in the calibration map.</param>
	/// <param name="UnitSymbol">The symbol of the unit used in the calibration map.</param>
	public record CalibrationMap(string Name, double[] Steps, string UnitName, string UnitSymbol)
	{
		/// <summary>
		/// Returns an empty calibration map.
		/// </summary>
		/// <returns>An empty calibration map.</returns>
		public static CalibrationMap Empty() => new CalibrationMap("[None]", [], "N/A", "N/A");
	}
}
