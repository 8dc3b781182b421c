using System.Text;
using System.Xml;
using System.Xml.Linq;
using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// Implementation of calibration used for some Melanie-format images.
    /// XML-based calibration defines a max grey value and a quadratic
    /// polynomial equation to compute a calibrated value.  Other fields
    /// are read into the metadata, but are not otherwise used.
    /// </summary>
    public class MelanieCalibration : ICalibration
    {
        private readonly double maxGrayLevel;
        private readonly double ca;
        private readonly double cb;
        private readonly double cc;

        /// <summary>
        /// The word at offset 4 picks the length width: 7 means a 16-bit length at offset 6,
        /// anything else a 32-bit one.
        /// </summary>
        internal static ICalibration fromBytes(byte[] tagbytes, CALTADEX.ImageLib.TIFF.Internal.IByteConversion byteOrder)
        {
            // In this case, count is m_uTagSize - m_uOffset, m_uOffset is 2-3
            // i.e.u16 type and u16 30/32 LSW+MSW of data size
            var len = (byteOrder.ToUInt16(tagbytes, 4) == 7) 
                ? byteOrder.ToUInt16(tagbytes, 6) : byteOrder.ToUInt32(tagbytes, 6);

            // XML part of data begins at the XML declaration
            var text = Encoding.UTF8.GetString(tagbytes);
            // The XML is found by searching for its declaration; if none exists IndexOf returns -1
            // and Substring throws.
            var xmlbegin = text.IndexOf("<?");

            // substr of the proper length or char count, gets us an XML doc
            var xml = XElement.Parse(text.Substring(xmlbegin, (int)len));

            return new MelanieCalibration(xml);
        }

        private MelanieCalibration(XElement xml)
        {
            // Each element is required; a missing one throws NullReferenceException from the
            // null-forgiving access.
            maxGrayLevel = XmlConvert.ToInt32(xml.Element("Curve")!.Element("MaxGreyLevel")!.Value);
            ca = XmlConvert.ToDouble(xml.Element("Curve")!.Element("Parameters")!.Element("Coef1")!.Value);
            cb = XmlConvert.ToDouble(xml.Element("Curve")!.Element("Parameters")!.Element("Coef2")!.Value);
            cc = XmlConvert.ToDouble(xml.Element("Curve")!.Element("Parameters")!.Element("Coef3")!.Value);

            var md = new Dictionary<string, string>();
            traverse(xml, md, "");
            this.metadata = md;
        }

        /// <summary>
        /// Builds dotted paths such as "Curve.Parameters.Coef1"; a repeated path gets a counter
        /// appended, e.g. "Curve.Parameters.Coef12".
        /// </summary>
        private void traverse(XElement xml, Dictionary<string, string> md, string path)
        {
            if (xml.HasElements)
            {
                foreach (var e in xml.Elements())
                {
                    traverse(e, md, path + (path.Length < 1 ? "" : ".") + e.Name.ToString());
                }
            }

            // Value joins all descendant text, so parent elements are also stored with their
            // children's concatenated text.
            if (xml.Value?.Length > 0)
            {
                var vpath = path;
                var c = 1;
                while (md.ContainsKey(vpath))
                    vpath = path + (c++);

                md.Add(vpath, xml.Value);
            }
        }

        public string unit => "OD";

        public double min => this.lookup(0);

        public double max => this.lookup((int)maxGrayLevel);

        public IDictionary<string, string> metadata { get; private set; }

        /// <summary>
        /// For maxGrayLevel 255 and i 0, gn is log10(1) = 0 and the result is cc; at or above the
        /// maximum, gn is clamped to log10(1/255).
        /// </summary>
        public double lookup(int i)
        {
            var gn = (maxGrayLevel > 1) ?
                (i < maxGrayLevel) ? Math.Log10(1-(i / maxGrayLevel)) : Math.Log10(1 / maxGrayLevel) :
                (i < maxGrayLevel) ? Math.Log10((65535-i)/65535) : Math.Log10(0);
            
            // contracts say equation will be quadratic
            return ca*gn*gn + cb*gn + cc;
        }
    }
}
