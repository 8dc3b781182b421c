/*
 * Extension helpers for HttpListener requests and responses. The writers UTF-8 encode a string or
 * XElement and set Content-Length and Content-Type before writing. There is also a reader that
 * parses the request body as XML, a stream copier and a multipart parser. The parser buffers the
 * whole body, finds every boundary and returns parts that point into that single buffer instead of
 * copying their bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CALTADEX.GxP.Server {
   public static class StreamExtensions {
      /// <summary>
      /// content is the whole request body, shared by every part; a part's own bytes start at
      /// contentOffset and run for contentLength.
      /// </summary>
      public class MultipartPart {
         public string contentDisposition { get; set; }
         public string filename { get; set; }
         public byte[] content { get; set; }
         public int contentOffset { get; set; }
         public int contentLength { get; set; }
      }

      /// <summary>
      /// Takes the second semicolon-separated piece of Content-Type, keeps the text after its first
      /// '=', strips any quotes and prepends the two dashes that mark a boundary in the body. For
      /// multipart/form-data; boundary="abc" the result is --abc, and the boundary must be the
      /// first parameter.
      /// </summary>
      public static string contentBoundary(this HttpListenerRequest req) {
         return "--" + req.ContentType.Split(';')[1].Split('=')[1].Trim('\"');
      }

      public static Task writeUTF8(this HttpListenerResponse res, string utf8, string mime) {
         var bytes = Encoding.UTF8.GetBytes(utf8);
         res.ContentLength64 = bytes.Length;
         res.ContentType = mime;

         return res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
      }

      public static Task writeHTML(this HttpListenerResponse res, string str) {
         return writeUTF8(res, str, "text/html");
      }

      public static Task writeXML(this HttpListenerResponse res, string node, object content) {
         return writeXML(res, new XElement(node, content));
      }

      public static Task writeXML(this HttpListenerResponse res, XElement xml) {
         var bytes = Encoding.UTF8.GetBytes(xml.ToString());
         res.ContentLength64 = bytes.Length;
         res.ContentType = "application/xml";
         return res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
      }

      public static async Task<XElement> XMLContent(this HttpListenerRequest req) {
         using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
         return XElement.Parse(await reader.ReadToEndAsync());
      }

      /// <summary>
      /// len becomes the Content-Length header before copying starts. The file is copied in 64 KiB
      /// chunks until a read returns 0, and the file stream is not closed here.
      /// </summary>
      public static async Task pipeFileToOutputStream(Stream file, long len, HttpListenerResponse res) {
         res.ContentLength64 = len;
         var buf = new byte[1024 * 64];
         int count;
         while ((count = await file.ReadAsync(buf)) > 0) {
            await res.OutputStream.WriteAsync(buf, 0, count);
         }
      }

      /// <summary>
      /// Only the bytes between consecutive boundaries form parts, so the preamble and the text
      /// after the last boundary are skipped. For example, with a 6-byte boundary at 0, a blank
      /// line at 40 and the next boundary at 100, content starts at 44 and its length is
      /// 100-40-4-2=54, which leaves out the CRLF before the boundary.
      /// </summary>
      public static async Task<IEnumerable<MultipartPart>> parseMultipart(this HttpListenerRequest req) {
         var boundary = req.ContentEncoding.GetBytes(req.contentBoundary());
         var contentSeperator = req.ContentEncoding.GetBytes("\r\n\r\n");

         var all = await readToEnd(req.InputStream);
         var boundaryLocs = findLocations(all, 0, all.Length, boundary);
         var parts = new List<MultipartPart>();
         for (var i = 1; i < boundaryLocs.Length; i++) {
            var prevLoc = boundaryLocs[i - 1] + boundary.Length;
            var thisLoc = boundaryLocs[i];

            // rng[0] is the first blank line inside the part. If the part has none, rng is empty
            // and indexing it throws.
            var rng = findLocations(all, prevLoc, thisLoc, contentSeperator);

            var header = req.ContentEncoding
               .GetString(all, prevLoc, rng[0] - prevLoc)
               .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Substring(20) drops the 20-character Content-Disposition: prefix, and StartsWith
            // compares case-sensitively.
            var cntDispo = header.FirstOrDefault(x => x.StartsWith("Content-Disposition:"))?.Substring(20).Trim();
            // The file name comes from a separate header line that starts with filename:, not from
            // the Content-Disposition parameter. It is percent-decoded, and an empty string is
            // used when the line is absent.
            var fileName = header.FirstOrDefault(x => x.StartsWith("filename:"))?.Substring(9).Trim();

            parts.Add(new MultipartPart {
               content = all,
               contentOffset = rng[0] + contentSeperator.Length,
               contentLength = thisLoc - rng[0] - contentSeperator.Length - 2,
               contentDisposition = cntDispo ?? "",
               filename = fileName == null ? "" : Uri.UnescapeDataString(fileName)
            });
         }

         return parts;
      }

      /// <summary>
      /// Scans each position from start up to, but not including, end. Every match is recorded and
      /// then skipped over, so matches never overlap. compare reads pattern.Length bytes from the
      /// position, so a match that starts before end may extend past it.
      /// </summary>
      private static int[] findLocations(byte[] bytes, int start, int end, byte[] pattern) {
         bool compare(long pos) {
            for (var i = 0; i < pattern.Length; i++) {
               if (bytes[i + pos] != pattern[i]) {
                  return false;
               }
            }
            return true;
         }

         var at = start;

         var list = new List<int>();
         while (at < end) {
            if (compare(at)) {
               list.Add(at);
               at += pattern.Length;
            } else {
               at++;
            }
         }

         return list.ToArray();
      }

      /// <summary>
      /// Copies chunkSize bytes at a time into memory until a read returns zero, then returns all
      /// of it as one array.
      /// </summary>
      public static async Task<byte[]> readToEnd(Stream inputStream, int chunkSize = 4096) {
         using var ms = new MemoryStream();
         var buffer = new byte[chunkSize];

         while (true) {
            var l = await inputStream.ReadAsync(buffer, 0, chunkSize);

            if (l < 1) {
               return ms.ToArray();
            }

            await ms.WriteAsync(buffer, 0, l);
         }
      }
   }

}
