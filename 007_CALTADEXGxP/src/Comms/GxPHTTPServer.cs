namespace CALTADEX.GxP.Comms;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;

/**
 * A HTTP server supplying the GxP codebase via HTTP(s)
 * 
 * CFR-REF: THOR GxP API
 * 
 *  - GET: /
 *      gets server status in xml
 *      
 *  - GET: /req?uri=<req>
 *      uri - the GxP API to call, eg AppInstances
 *             
 *  - POST: /pushnewpayload
 *      - multipart/form-data
 *      Process:
 *      (a) the files are parsed for field 'filename'  which will used to specify the file type eg "Payload.json"
 *      (b) formatted and added to the log
 */
public class GxPHTTPServer
{
    public GxPHTTPServer(DBAPI dbapi)
    {
        this.db = dbapi;
        this.api = new ServerAPI(db);
    }

    #region "Props"

    /**
     * The HTTP server object 
     */
    public HttpListener? h { get; private set; }

    private readonly ServerAPI api;

    public DBAPI db { get; private set; }

    #endregion

    /**
     * Stop the service
     */
    public void stop()
    {
        // Makes stop() a no-op before start() or after listen() has ended.
        if (h == null)
        {
            return;
        }

        h.Stop();
    }

    /**
     * Format a url prefix 
     */
    public static string urlPrefix(int port, bool https, bool local)
    {
        return string.Format("http{0}://{1}:{2}/", https ? "s" : "", local ? "localhost" : "+", port);
    }

    /**
     * Start the service as configured
     */
    public void start(bool https, int port, bool local)
    {
        string prefix = urlPrefix(port, https, local);

        Log.write("Server starting " + prefix);

        h = new HttpListener();
        h.Prefixes.Add(prefix);
        h.Start();
        Log.write("Server started");
    }

    /// <summary>
    /// Requires start() first, since h is used directly. Requests are handled one at a time because
    /// each is awaited before the next GetContextAsync.
    /// </summary>
    public async void listen()
    {
        try
        {
            int req = 0;

            Log.write("Server listening");

            while (true)
            {
                try
                {
                    HttpListenerContext ctx = await h.GetContextAsync();

                    // Numbers each request so its start, completion and error log lines can be
                    // matched up.
                    req++;

                    Log.write(string.Format("REQ-{0}: {1}", req, ctx.Request.Url.ToString()));

                    try
                    {
                        await respond(ctx);
                        Log.write(string.Format("REQ-{0}: complete", req));
                    }
                    catch (Exception ex)
                    {
                        Log.write(string.Format("REQ-{0}: error: {1}", req, ex.Message));

                        // the client may be gone or the reply half sent: that ends this request, not the loop
                        try { await StreamExtensions.writeXML(ctx.Response, new XElement("ERROR", ex.Message)); } catch (Exception) { }
                    }
                    finally
                    {
                        // Closing here ends the reply for every request, failed or not. Errors are
                        // swallowed so a dropped client cannot end the loop.
                        try { ctx.Response.OutputStream.Close(); } catch (Exception) { }
                    }
                }
                catch (HttpListenerException ex)
                {
                    Log.write("Server listen exception: " + ex.Message);
                    // HttpListenerException, as raised once stop() halts the listener, is the only
                    // exit from the loop.
                    break;
                    
                }
            }

        }
        finally
        {
            // Clearing h makes a later stop() a no-op until start() runs again.
            this.h = null;
            Log.write("Server stopped");
        }
    }

    /// <summary>
    /// Response function
    /// </summary>
    private async Task respond(HttpListenerContext ctx)
    {
        HttpListenerRequest request = ctx.Request;
        HttpListenerResponse response = ctx.Response;

        // Lowercasing makes path matching case-insensitive. The query string is not part of
        // AbsolutePath and plays no part in routing.
        string arx = request.Url.AbsolutePath.ToLower();


        if (arx == "/")
        {
            // diagnostic service - returns server state in xml
            await HttpXml.writeXML(response, new XElement("GxP",
                new XAttribute("schema", 5),
                new XAttribute("timestamp", DateTime.Now.ToString())
            ));

        }
        else if (arx == "/req")
        {
            // API requests
            await api.respond(ctx);

        }
        else if (arx == "/pushnewpayload")
        {

            // incoming push request
            Log.writeVerbose("Received PUSH");

            // get multipart file contents
            IEnumerable<StreamExtensions.MultipartPart> res = await request.parseMultipart();

            // extract key headers
            string user = request.QueryString["user"] ?? "[n/a]";

            // convert into database FileContent format
            DBAPI.FileContent[] files = res.Select(x => new DBAPI.FileContent
            {
                name = x.filename,
                content = x.content,
                contentOffset = x.contentOffset,
                contentLength = x.contentLength
            }).ToArray();

            Log.writeVerbose(string.Format("{0} file(s)", files.Length));

            for (int i = 0; i < files.Length; ++i)
            {
                Log.writeVerbose(string.Format(" {0}: {1} - {2}bytes", i, files[i].name, files[i].contentLength));
            }


            // and attempt to write to the database
            GxPPayload res2 = CFRDB.openRunClose(db.connection, () =>
            {
                // The error is logged and rethrown, so listen() still reports it to the client as
                // an ERROR element.
                try
                {
                    // attempt to add the blob
                    GxPPayload newPayload = db.pushPayload(user, DateTime.Now, files);

                    Log.writeVerbose("PUSH complete");

                    // log it to the database
                    CFRDB.transaction(db.connection, q =>
                    {
                        // Runs only after pushPayload returned, so a failed push is never
                        // recorded.
                        DBAPIWrite.addPayload(q, newPayload);
                    });

                    Log.writeVerbose("PUSH recorded in database");

                    return newPayload;
                }
                catch (Exception ex)
                {
                    Log.write(string.Format("PUSH ERROR: {0}", ex.Message));
                    throw;
                }
            });

            // output the response
            await StreamExtensions.writeXML(response, CFRXML.payload(res2));

        }
        else
        {
            await HttpXml.writeXML(response, new XElement("BADREQ",
                new XAttribute("schema", 5),
                new XAttribute("timestamp", DateTime.Now.Ticks)
            ));
        }
    }

    
}
