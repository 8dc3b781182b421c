/*
 * Wraps a server base address and sends content to it by POST, handing each successful response to
 * a caller-supplied async parser. connect adds a trailing slash to the address, builds the client
 * and asks the "req" endpoint for its version, returning the client only when the schema is 4.
 * Every later call builds its address from the same baseURI. Each call creates and disposes its
 * own HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using static CALTADEX.GxP.VersionControl.CFRXML;

namespace CALTADEX.GxP.VersionControl.Comms
{
    public class Client
    {
        public readonly String baseURI;

        /// <summary>
        /// Private, so instances come only from connect, which checks the schema before handing one
        /// out.
        /// </summary>
        Client(String url)
        {
            this.baseURI = url;
        }

        /// <summary>
        /// Plain concatenation, so path must not start with a slash because baseURI already ends in
        /// one; e.g. baseURI "B/", path "req" and the pair user="a b" give "B/req?user=a%20b".
        /// </summary>
        public Uri uri(String path, params KeyValuePair<String, String>[] query)
        {
            return new Uri(baseURI + path + queryify(query));
        }

        static string queryify(KeyValuePair<String, String>[] query)
        {
            // Only values are escaped; keys go in raw. A null or empty array gives "", because
            // null?.Length >= 1 is false.
            if (query?.Length >= 1)
                return "?" + String.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            else
                return "";
        }

        public static async Task<Client> connect(String url)
        {
            if (!url.EndsWith("/")) url += "/";

            var c = new Client(url);
            return await c.request(
                new XElement("request",
                    new XAttribute("type", "version")),
                res => HttpXml.bodyXML(res, xml =>
                {
                    // A missing body or missing schema attribute becomes -1 and fails the check;
                    // non-numeric text makes Int32.Parse throw FormatException.
                    int serverVersion = Int32.Parse(xml?.Attribute("schema")?.Value ?? "-1");
                    if (serverVersion != 4)
                        throw new NotSupportedException(
                            $"Incompatible server version (expected 4, received {serverVersion})");
                    else
                        return c;
                }));
        }

        public async Task<T> request<T>(XElement requestContent, Func<HttpResponseMessage, Task<T>> f)
        {
            using var client = new HttpClient();

            var res = await client.PostAsync(uri("req"), HttpXml.XMLContent(requestContent));

            // Throws HttpRequestException on a non-2xx status, so f only ever sees successful
            // responses.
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
}
