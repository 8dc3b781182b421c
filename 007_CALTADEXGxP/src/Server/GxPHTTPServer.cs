/*
 * Serves the database over HttpListener. start binds HTTP and/or HTTPS prefixes, and listen then
 * accepts requests one at a time, awaiting each before taking the next, and routes each one by
 * path. The root path reports the schema version, /req goes to ServerAPI, and /pushnewpayload
 * stores uploaded multipart files as a new payload and records it in the database. Any other path
 * gets a BADREQ reply. start must run before listen.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CFR;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Comms;
using CALTADEX.GxP.Lib;


namespace CALTADEX.GxP.Server {
   public class GxPHTTPServer {
      public HttpListener listener { get; private set; }
      public DBAPI db { get; private set; }
      readonly ServerAPI api;

      public GxPHTTPServer(DBAPI dbapi) {
         db = dbapi;
         api = new ServerAPI(db);
      }

      /// <summary>
      /// Stopping ends the wait in listen. If that ending surfaces as an HttpListenerException, the
      /// loop returns quietly; any other exception goes to the fault callback. In both cases listen
      /// closes the listener and sets it to null.
      /// </summary>
      public void stop() {
         if (listener == null) {
            return;
         }

         listener.Stop();
      }

      public static string urlPrefix(int port, bool remote, bool https) {
         return string.Format("http{1}://{2}:{0}/", port, https ? "s" : "", remote ? "+" : "localhost");
      }

      /// <summary>
      /// Passing null for port or sport leaves that scheme unbound.
      /// </summary>
      public void start(bool remote, int? port, int? sport = null) {
         listener = new HttpListener();

         if (port != null) {
            listener.Prefixes.Add(urlPrefix(port.Value, remote, false));
         }

         if (sport != null) {
            listener.Prefixes.Add(urlPrefix(sport.Value, remote, true));
         }

         listener.Start();
      }

      /// <summary>
      /// This method is async void, so the caller gets no task to await; errors outside a single
      /// request reach the caller only through fault.
      /// </summary>
      public async void listen(Action<string> fault) {
         try {
            var req = 0;
            while (true) {
               try {
                  var ctx = await listener.GetContextAsync();
                  req++;

                  // ctxid keeps this request's number so that its log lines can be matched up.
                  var ctxid = req;

                  Log.write($"REQ-{ctxid}: {ctx.Request.Url.ToString()}");

                  try {
                     await respond(ctx);
                     Log.write($"REQ-{ctxid}: complete");
                  } catch (Exception e) {
                     Log.write($"REQ-{ctxid}: error: {e.Message}");
                     // the client may be gone or the reply half sent: that ends this request, not the loop
                     try { await ctx.Response.writeXML(new XElement("ERROR", e.Message)); } catch (Exception) { }
                  } finally {
                     // Closing the output stream ends the response. It is attempted after both
                     // success and error.
                     try { ctx.Response.OutputStream.Close(); } catch (Exception) { }
                  }
               } catch (HttpListenerException) {
                  return;
               }
            }
         } catch (Exception e) {
            fault?.Invoke(e.Message);
         } finally {
            listener?.Close();
            listener = null;
         }
      }

      private async Task respond(HttpListenerContext ctx) {
         var req = ctx.Request;
         // The path is lower-cased first, so route matching ignores case.
         var req_path = req.Url.AbsolutePath.ToLower();

         if (req_path == "/") {
            await HttpXml.writeXML(ctx.Response, new XElement("GxP",
               new XAttribute("schema", SCHEMA_VERSION.N),
               new XAttribute("timestamp", DateTime.Now.ToString())));
         } else if (req_path == "/req") {
            await api.respond(ctx);
         } else if (req_path == "/pushnewpayload") {
            Log.writeVerbose($"Received PUSH");
            // The whole body is read into memory, and each part's content refers to that shared
            // buffer by offset and length.
            var parse = await req.parseMultipart();
            var user = req.QueryString["user"] ?? "[n/a]";
            var files = parse.Select(x => new DBAPI.FileContent {
               name = x.filename,
               content = x.content,
               contentOffset = x.contentOffset,
               contentLength = x.contentLength
            }).ToArray();

            Log.writeVerbose($"{files.Length} file(s)");
            for (var i = 0; i < files.Length; i++) {
               Log.writeVerbose($" {i}: {files[i].name} - {files[i].contentLength}bytes");
            }

            // The files are stored and then recorded in a transaction, both while one connection
            // is open. If either step throws, the error is logged and rethrown, and listen then
            // sends an ERROR reply.
            var newPayload = CFRDB.openRunClose(db.connection, () => {
               try {
                  var sp = db.pushPayload(user, DateTime.Now, files);
                  Log.writeVerbose($"PUSH complete");
                  CFRDB.transaction(db.connection, x => {
                     DBAPIWrite.addPayload(x, sp);
                  });
                  Log.writeVerbose($"PUSH recorded in database");
                  return sp;
               } catch (Exception e) {
                  Log.write($"PUSH ERROR: {e.Message}");
                  throw;
               }
            });

            await ctx.Response.writeXML(CFRXML.payload(newPayload));
         } else {
            await HttpXml.writeXML(ctx.Response, new XElement("BADREQ",
               new XAttribute("appver", "1.0"),
               new XAttribute("schema", SCHEMA_VERSION.N)));
         }
      }
   }
}
