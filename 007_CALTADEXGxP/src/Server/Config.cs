/*
 * Holds the server's settings and maps them to and from an XML element with one child element per
 * setting. A missing file yields all defaults. For each missing element, read passes the matching
 * value from def as the fallback, except serviceName, which stays null.
 */
using System.Linq;
using System.Xml.Linq;
using CALTADEX.f;

namespace CALTADEX.GxP.Server {
   public class Config {
      /// <summary>
      /// Default instance: HTTP enabled on 17080, HTTPS disabled on 17443, remote access off, and
      /// no archive volumes.
      /// </summary>
      public readonly static Config def = new Config();

      public string[] archiveVolumes { get; set; } = new string[0];
      public bool http { get; set; } = true;
      public int httpPort { get; set; } = 17080;
      public bool remote { get; set; }
      public bool https { get; set; }
      public int httpsPort { get; set; } = 17443;
      public string serviceName { get; set; }

      public static Config read(string file) {
         return System.IO.File.Exists(file)
            ? read(XElement.Load(file))
            : new Config();
      }

      /// <summary>
      /// An empty volumes element produces an empty array; only a missing volumes element falls
      /// back to def.
      /// </summary>
      public static Config read(XElement cfg) {
         return new Config {
            archiveVolumes = cfg.Element("volumes")?.Elements("volume")?.Select(x => x.Value)?.ToArray() ?? def.archiveVolumes,
            http = parse.boolean(cfg.Element("http")?.Value, def.http),
            httpPort = parse.int_32(cfg.Element("httpPort")?.Value, def.httpPort),
            https = parse.boolean(cfg.Element("https")?.Value, def.https),
            httpsPort = parse.int_32(cfg.Element("httpsPort")?.Value, def.httpsPort),
            remote = parse.boolean(cfg.Element("allowRemote")?.Value, def.remote),
            serviceName = cfg.Element("serviceName")?.Value
         };
      }


      /// <summary>
      /// XElement skips null children, so volumes is left out when the array is null or empty, and
      /// serviceName is left out when it is null. The remote flag is written as allowRemote, the
      /// same name read looks for.
      /// </summary>
      public static XElement xml(Config c) {
         return new XElement("settings",
            c.archiveVolumes?.Length > 0
               ? new XElement("volumes", c.archiveVolumes.Select(v => new XElement("volume", v)))
               : null,
            new XElement("http", c.http),
            new XElement("httpPort", c.httpPort),
            new XElement("https", c.https),
            new XElement("httpsPort", c.httpsPort),
            new XElement("allowRemote", c.remote),
            c.serviceName == null ? null : new XElement("serviceName", c.serviceName)
         );
      }
   }

}
