/*
 * Helpers shared by Client and ClientAPI: they read a response body as XML, turn a root named
 * ERROR into ClientAPIXMLException, and encode an XElement as UTF-8 text/xml content for POST
 * bodies.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net.Http;
using System.Net.Http.Headers;


namespace CALTADEX.GxP.VersionControl.Comms
{
    public static class HttpXml
    {
        public static async Task<T> bodyXML<T>(HttpResponseMessage res, Func<XElement, T> f)
        {
            var resContent = await res.Content.ReadAsStringAsync();
            // An empty body reaches f as null, so parsers must handle null; a non-XML body makes
            // XElement.Parse throw XmlException.
            var resXml = resContent.Length > 0 ? checkForError(XElement.Parse(resContent)) : null;
            return f(resXml);
        }

        public static async Task<XElement> bodyXML(HttpResponseMessage res)
        {
            var resContent = await res.Content.ReadAsStringAsync();
            var resXml = resContent.Length > 0 ? checkForError(XElement.Parse(resContent)) : null;
            return resXml;
        }

        public static XElement checkForError(XElement xml)
        {
            // Only the root name is checked; ERROR elements nested deeper pass through.
            if (xml.Name.LocalName == "ERROR")
                throw new ClientAPIXMLException(xml);
            else
                return xml;
        }

        public static HttpContent XMLContent(XElement x)
        {
            return new ByteArrayContent(Encoding.UTF8.GetBytes(x.ToString()))
            {
                Headers = { ContentType = MediaTypeHeaderValue.Parse("text/xml") }
            };
        }
    }
}
