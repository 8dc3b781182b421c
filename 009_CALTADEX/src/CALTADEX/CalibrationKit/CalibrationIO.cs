/*
 * Stores a calibration inside a TIFF image. writeCalibrationInfo builds a CAL XML element holding
 * the process code, date, inversion flag, curve type, step wedge and lookup table, attaches it as
 * the image's XMP element and writes the image to a stream. calibrationInfo reads that element
 * back and fills in defaults for absent attributes.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using App.Helpers;
using CALTADEX.ImageKit;

namespace CALTADEX.CalibrationKit;

public class StepWedge
{
    public string? name { get; set; }
    public double[]? steps { get; set; }
    public string? unitName { get; set; }
    public string? unitSymbol { get; set; }
}

public class CalibrationInfo
{
    public StepWedge? wedge { get; set; }
    public CurveType curveType { get; set; }
    public ImageMemory? imageMemory { get; set; }
    public string? ProcessCode { get; set; }
    public string? timestamp { get; set; }
    public double[]? lookupTable { get; set; }
    public bool manuallyInverted { get; set; }
}

public static class IO
{
    /// <summary>
    /// Every property used here, including wedge and imageMemory, must be set; XAttribute rejects a
    /// null value with ArgumentNullException.
    /// </summary>
    public static void writeCalibrationInfo(Stream s, CalibrationInfo info)
    {
        var xml = new XElement("CAL",
            new XAttribute("pc", info.ProcessCode),
            new XAttribute("date", info.timestamp),
            new XAttribute("manuallyInverted", info.manuallyInverted),
            new XAttribute("curve", info.curveType),
            new XElement("wedge",
                new XAttribute("name", info.wedge.name),
                new XAttribute("unit", info.wedge.unitName),
                new XAttribute("symbol", info.wedge.unitSymbol),
                info.wedge.steps.Select((step) => new XElement("step", step))),
            new XElement("table",
                new XAttribute("n", info.lookupTable.Length),
                info.lookupTable.Select((v) => new XElement("v", v))));
        info.imageMemory.XMPElement = xml;
        ImageIO.write(info.imageMemory, s, ".TIF");
    }

    public static CalibrationInfo calibrationInfo(XElement xml)
    {
        // The curve is read from curve, or else from curved, and an absent or unknown name falls
        // back to RODBARD; a missing pc or date becomes N/A.
        var info = new CalibrationInfo()
        {
            curveType = parse.enumeration(xml.Attribute("curve")?.Value ?? xml.Attribute("curved")?.Value, CurveType.RODBARD),
            ProcessCode = xml.Attribute("pc")?.Value ?? "N/A",
            timestamp = xml.Attribute("date")?.Value ?? "N/A",
            manuallyInverted = parse.boolean(xml.Attribute("manuallyInverted")?.Value, false),
        };
        // Step values go through XmlConvert, which is culture-invariant like XElement's own double
        // formatting, and a wedge without steps yields an empty array.
        info.wedge = new StepWedge()
        {
            name = xml.Element("wedge").Attribute("name")?.Value ?? "UNNAMED",
            unitName = xml.Element("wedge").Attribute("unit")?.Value ?? "Diffuse Density",
            unitSymbol = xml.Element("wedge").Attribute("symbol")?.Value ?? "",
            steps = (xml.Element("wedge")?.Elements("step")?.Select((v) => XmlConvert.ToDouble(v.Value)))?.ToArray()
                    ?? new double[] { },
        };
        // Every child of table is read, whatever its name, and n is not checked; for example,
        // three v children give a three-entry table.
        info.lookupTable = (xml.Element("table")?.Elements()?.Select((v) => XmlConvert.ToDouble(v.Value)))?.ToArray()
                           ?? new Double[] { };
        return info;
    }

    public static CalibrationInfo calibrationInfo(string file)
    {
        // The image stays on the result so writeCalibrationInfo can later write it back with new
        // XML.
        var im = ImageIO.read(file);
        var info = calibrationInfo(im.XMPElement);
        info.imageMemory = im;
        return info;
    }
}
