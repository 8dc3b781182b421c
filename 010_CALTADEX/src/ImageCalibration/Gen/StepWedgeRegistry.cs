/*
 * Saves and loads the step wedge list and default wedge index as JSON in a file under the user's
 * application data folder. Read falls back to a shared empty registry when the file is missing or
 * deserializes to null; Write replaces the file with a new registry.
 */
using System;
using System.IO;
using System.Text.Json;


namespace CALTADEX.ImageCalibration.Gen;

public class StepWedgeRegistry
{
    static string Filename => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "stepwedgeregistry.json");

    public CalibrationMap[] StepWedges { get; set; }
    public int DefaultWedge { get; set; }

    /// <summary>
    /// DefaultWedge -1 with no wedges matches the "nothing selected" convention.
    /// </summary>
    static readonly StepWedgeRegistry EmptyRegistry = new StepWedgeRegistry() { DefaultWedge = -1, StepWedges = Array.Empty<CalibrationMap>() };

    public static StepWedgeRegistry Read() =>
        File.Exists(Filename) switch
        {
            false => EmptyRegistry,

            true => JsonSerializer.Deserialize(File.ReadAllText(Filename), typeof(StepWedgeRegistry)) as StepWedgeRegistry ?? EmptyRegistry
        };

    public static void Write(CalibrationMap[] wedges, int defWedge)
    {
        if (File.Exists(Filename))
        {
            // File.OpenWrite does not truncate, so without deleting first a shorter JSON document
            // would leave trailing bytes from the old file.
            File.Delete(Filename);
        }
        using var outputFile = File.OpenWrite(Filename);
        using var wtr = new Utf8JsonWriter(outputFile);
        var reg = new StepWedgeRegistry() { DefaultWedge = defWedge, StepWedges = wedges };
        JsonSerializer.Serialize(wtr, reg, typeof(StepWedgeRegistry));
    }
}
