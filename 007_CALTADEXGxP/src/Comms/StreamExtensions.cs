/*
 * Turns HttpListener requests and responses into byte-level I/O for the rest of the server.
 * Replies are written in one piece, with the length and MIME type set before the body, or streamed
 * from a file in chunks. Multipart uploads are read whole into memory, then split by byte search
 * on the boundary, with no copying per part. Each part holds the shared request buffer plus an
 * offset and length that mark its body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CALTADEX.GxP.Comms
{
    /**
     * HTTP stream extensions
     */
    public static class StreamExtensions
    {
        /**
         * Get the boundary out of an HttpListenerRequest
         */
        public static string contentBoundary(this HttpListenerRequest req)
        {
            // For a ContentType of "multipart/form-data; boundary=abc", splitting on ';' then '='
            // gives "abc", so this returns "--abc". The boundary must be the second ';' field.
            return "--" + req.ContentType.Split(';')[1].Split('=')[1].Trim('\"');
        }

        /**
         * Write a string of content out to the response stream
         */
        public static Task writeUTF8(this HttpListenerResponse res, string utf8, string mime)
        {
            // The length is taken from the encoded bytes, not the string, so "é" counts as two
            // bytes.
            byte[] buf = Encoding.UTF8.GetBytes(utf8);
            res.ContentLength64 = buf.Length;
            res.ContentType = mime;

            return res.OutputStream.WriteAsync(buf, 0, buf.Length);
        }

        /**
         * Write HTML to the stream
         */
        public static Task writeHTML(this HttpListenerResponse res, string str)
        {
            return writeUTF8(res, str, "text/html");
        }

        /**
         * Write XML to the stream
         */
        public static Task writeXML(this HttpListenerResponse res, string node, object content)
        {
            return writeXML(res, new XElement(node, content));
        }

        /**
         * Write xml to the stream
         */
        public static Task writeXML(this HttpListenerResponse res, XElement xml)
        {
            byte[] buf = Encoding.UTF8.GetBytes(xml.ToString());

            res.ContentLength64 = buf.Length;
            res.ContentType = "application/xml";

            return res.OutputStream.WriteAsync(buf, 0, buf.Length);
        }

        /**
         * Read the xml data from the request content
         */
        public static async Task<XElement> XMLContent(this HttpListenerRequest req)
        {
            using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                return XElement.Parse(await sr.ReadToEndAsync());
            }
        }

        

        /**
        * Stream from file to output
        */
        public static async Task pipeFileToOutputStream(Stream file, long len, HttpListenerResponse res)
        {
            // HttpListener sends headers on the first body write, so the length has to be set
            // before the loop.
            res.ContentLength64 = len;

            byte[] buf = new byte[65536];

            int offset;

            // Copies up to 64 KiB at a time until ReadAsync returns 0 at end of stream.
            while ((offset = await file.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await res.OutputStream.WriteAsync(buf, 0, offset);
            }
        }

        /// <summary>
        /// One part of a multipart body, as produced by parseMultipart.
        /// </summary>
        public class MultipartPart
        {
            public string contentDisposition { get; set; }
            public string? filename { get; set; }
            /// <summary>
            /// This is the whole request buffer, shared by every part; only bytes from
            /// contentOffset for contentLength bytes belong to this part.
            /// </summary>
            public byte[] content { get; set; }
            public int contentOffset { get; set; }
            public int contentLength { get; set; }


        }

        /**
        * Parse a multipart into a sequence 
        */
        public static async Task<IEnumerable<MultipartPart>> parseMultipart(this HttpListenerRequest req)
        {
            byte[] boundary = req.ContentEncoding.GetBytes("--" + req.ContentType.Split(';')[1].Split('=')[1].Trim('\"'));
            byte[] contentSeperator = req.ContentEncoding.GetBytes("\r\n\r\n");

            // The whole body is loaded into memory before any parsing, so memory use grows with
            // upload size.
            byte[] buf = await readToEnd(req.InputStream);

            // The bytes between each pair of neighbouring boundary matches form one part, so n
            // matches give n-1 parts.
            int[] parts = findLocations(buf, 0, buf.Length, boundary);

            List<MultipartPart> res = new List<MultipartPart>();

            for (int i = 1; i < parts.Length; ++i)
            {
                int contentStart = parts[i - 1] + boundary.Length;
                int contentEnd = parts[i];

                // The first blank line (CRLF CRLF) in a part ends its headers.
                int[] field = findLocations(buf, contentStart, contentEnd, contentSeperator);

                string[] fields = req.ContentEncoding.GetString(buf, contentStart, field[0] - contentStart).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                string? contentDisposition = fields.FirstOrDefault(x => x.StartsWith("Content-Disposition:")) is string disp ? disp[20..].Trim() : null;
                // The name comes from a separate header line that starts with "filename:", not
                // from the Content-Disposition parameters, and is percent-decoded below.
                string? filename = fields.FirstOrDefault(x => x.StartsWith("filename:")) is string fn ? fn[9..].Trim() : null;

                // The -2 drops the CRLF that comes before the next boundary. For example, with the
                // separator at 100 and the next boundary at 120, the offset is 104 and the length
                // is 120-100-4-2=14.
                res.Add(new MultipartPart
                {
                    content = buf,
                    contentOffset = field[0] + contentSeperator.Length,
                    contentLength = (contentEnd - field[0] - contentSeperator.Length - 2),
                    contentDisposition = contentDisposition ?? "",
                    filename = (filename == null) ? "" : Uri.UnescapeDataString(filename)
                });
            }

            return res;
        }


        /**
         * Find locations of a subpattern
         */
        static int[] findLocations(byte[] bytes, int start, int end, byte[] x)
        {
            bool compare(long pos)
            {
                if (pos + x.Length > bytes.Length)
                {
                    return false;
                }

                for (int i = 0; i < x.Length; ++i)
                {
                    if (bytes[i + pos] != x[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            List<int> res = new List<int>();

            int xi = start;

            // Matches do not overlap, because the scan jumps past each match instead of moving on
            // by one byte.
            while (xi < end)
            {
                if (compare(xi))
                {
                    res.Add(xi);
                    xi += x.Length;
                }
                else
                {
                    ++xi;
                }
            }

            return res.ToArray();
        }        /**
 * Read the entire text of from a stream into memory
 */
        public static async Task<byte[]> readToEnd(Stream inputStream, int chunkSize = 4096)
        {
            using (MemoryStream ms = new())
            {
                byte[] buffer = new byte[chunkSize];

                while (true)
                {
                    // Reads until ReadAsync returns 0. A short read is not taken as the end of the
                    // stream.
                    int len = await inputStream.ReadAsync(buffer, 0, chunkSize);

                    
                    if (len < 1)
                    {
                        break;
                    }

                    await ms.WriteAsync(buffer, 0, len);
                }

                return ms.ToArray();
            }
        }
    }
}
