/*
 * Serializes an XElement to UTF-8 bytes and writes them as an application/xml HTTP response body.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CALTADEX.GxP.Server
{
    public static class HttpXml
    {
        public static Task writeXML(HttpListenerResponse res, XElement xml)
        {
            var buf = Encoding.UTF8.GetBytes(xml.ToString());
            // Uses the byte count, not the character count, because a UTF-8 character may take
            // several bytes.
            res.ContentLength64 = buf.Length;
            res.ContentType = "application/xml";
            return res.OutputStream.WriteAsync(buf, 0, buf.Length);
        }
    }

}
