namespace CALTADEX.ImageCalibration
{
	/// <summary>
	/// Represents a calibration consisting of a calibration map, curve type, and application points.
	/// </summary>
	/// <param name="Map">The calibration map.</param>
	/// <param name="CurveType">The curve type.</param>
	/// <param name="Application">The application points.</param>
	public record Calibration(CalibrationMap Map, CurveType CurveType, System.Drawing.Point[] Application)
	{
		/// <summary>
		/// Creates an empty calibration based on an empty calibration map, a straight line curve type, and an empty array of application points.
		/// </summary>
		/// <returns>An empty calibration.</returns>
		public static Calibration Empty() => new Calibration(CalibrationMap.Empty(), CurveType.StraitLine, []);

		/// <summary>
		/// Serializes the calibration object to a JSON string.
		/// </summary>
		/// <returns>A JSON string representation of the calibration.</returns>
		public string ToJSON() => System.Text.Json.JsonSerializer.Serialize(this);

		/// <summary>
		/// Deserializes a JSON string to create a Calibration object.
		/// </summary>
		/// <param name="str">The JSON string representation of the Calibration object.</param>
		/// <returns>A Calibration object deserialized from the JSON string, or null if the string is null.</returns>
		public static Calibration? FromJSON(string str) => str != null ? System.Text.Json.JsonSerializer.Deserialize<Calibration>(str) : null;
	}
}
