/*
 * Talks to a server by POSTing XML and reading XML replies. connect adds a trailing slash to the
 * URL, builds a Client and sends a version request to "req". It hands back the client only if the
 * reply's schema attribute is 5. request and post each use a fresh HttpClient, throw on a
 * non-success status, then pass the response to a callback. HttpXml parses reply bodies, turning
 * an ERROR root element into ClientAPIXMLException.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client.Comms;

public class Client
{
    public readonly String baseURI;

    Client(String url)
    {
        baseURI = url;
    }

    public Uri uri(String path, params KeyValuePair<String, String>[] query)
    {
        return new Uri(baseURI + path + queryify(query));
    }

    static String queryify(KeyValuePair<String, String>[] query)
    {
        // Values are escaped but keys are not; ("q","a b") yields "?q=a%20b", and a null or empty
        // array yields "".
        return (query?.Length ?? 0) >= 1 ? "?" + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))) : "";
    }

    public static Task<Client> connect(String url)
    {
        if (!url.EndsWith("/"))
            url += "/";
        var c = new Client(url);
        return c.request(new XElement("request", new XAttribute("type", "version")), res =>
            HttpXml.bodyXML(res, xml =>
            {
                // An empty body or a missing schema attribute counts as -1; any value other than 5
                // is rejected.
                int vers = int.Parse(xml?.Attribute("schema")?.Value ?? "-1");
                if (vers != 5)
                    throw new NotSupportedException(
                        string.Format("Incompatible server version (expected {0}, received {1})",
                            5, vers));
                return c;
            }));
    }

    public async Task<T> request<T>(XElement requestContent, Func<HttpResponseMessage, Task<T>> f)
    {
        using var client = new HttpClient();
        // The request XML is sent as UTF-8 text/xml to baseURI plus "req".
        var res = await client.PostAsync(uri("req"), HttpXml.XMLContent(requestContent));
        res.EnsureSuccessStatusCode();
        return await f(res);
    }

    public async Task<T> post<T>(Uri uri, HttpContent requestContent, Func<HttpResponseMessage, Task<T>> f)
    {
        using var client = new HttpClient();
        var res = await client.PostAsync(uri, requestContent);
        res.EnsureSuccessStatusCode();
        return await f(res);
    }
}

public static class HttpXml
{
    public static async Task<T> bodyXML<T>(this HttpResponseMessage res, Func<XElement, T> f)
    {
        String contentStr = await res.Content.ReadAsStringAsync();
        // An empty body gives f null instead of being parsed; otherwise an ERROR root throws
        // before f runs.
        return f(contentStr.Length > 0 ? checkForError(XElement.Parse(contentStr)) : null);
    }

    public static async Task<XElement> bodyXML(this HttpResponseMessage res)
    {
        String contentStr = await res.Content.ReadAsStringAsync();
        return contentStr.Length > 0 ? checkForError(XElement.Parse(contentStr)) : null;
    }

    public static XElement checkForError(this XElement xml)
    {
        // Only the root element's local name is checked, so nested ERROR elements pass through.
        if (xml.Name.LocalName == "ERROR")
            throw new ClientAPIXMLException(xml);
        return xml;
    }

    public static HttpContent XMLContent(XElement x)
    {
        return new ByteArrayContent(Encoding.UTF8.GetBytes(x.ToString())) 
            { Headers = { ContentType = MediaTypeHeaderValue.Parse("text/xml") } };
    }
}

public class ClientAPIXMLException : Exception
{
    public ClientAPIXMLException(XElement error)
    {
        this.error = error;
    }

    public XElement error { get; private set; }

    public override string Message => error.Value;
}
