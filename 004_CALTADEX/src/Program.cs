/*
 * Runs a local HTTP server that answers image-analysis requests by routing each URL path to a
 * method of one shared RealServer instance. Main reads the --port, --log and --oem switches,
 * starts an HttpListener and then loops forever. Each request is logged, handed to process and
 * waited on before the next one is accepted, so requests never overlap while they read or change
 * the shared srv state. process parses its route's JSON body or query parameter, calls the
 * matching server method and writes the result as JSON or PNG bytes. Errors become a 500 response
 * carrying the exception message, and the output stream is closed after every request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.f;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.TIFF;
using CALTADEX.ImageLib.Work;
using CALTADEX.ColonyCounting;
using CALTADEX.JSONBody;
using CALTADEX.ImageServer;

namespace CALTADEX
{
    class Program
    {
        /// <summary>
        /// The single instance behind every route; state such as image and path stays here between
        /// requests, so /load changes what later routes see.
        /// </summary>
        private static readonly RealServer srv = new RealServer();
        /// <summary>
        /// Runs fn and, on any exception, waits cooldownms and recurses with one fewer try. Calling
        /// it with tries=5 allows six calls in total: the attempt at tries=0 rethrows its exception
        /// with throw, which keeps the original stack, and that exception passes up through every
        /// outer level.
        /// </summary>
        static async Task Retry(int tries, int cooldownms, Func<Task> fn)
        {
            try
            {
                await fn();
            }
            catch
            {
                if (tries > 0)
                {
                    await Task.Delay(cooldownms);
                    await Retry(tries - 1, cooldownms, fn);
                }
                else
                {
                    throw;
                }
            }
        }
        static int Main(string[] args)
        {

            // Default port. Only values strictly between 5000 and 9000 replace it, so --port=5000,
            // --port=9000 or --port=abc all leave 5000; Substring(7) skips the "--port=" prefix.
            var port = 5000;
            var portArg = args.FirstOrDefault(a => a.StartsWith("--port="));
            if (portArg != null && int.TryParse(portArg.Substring(7), out var providedPort) && providedPort > 5000 && providedPort < 9000)
            {
                port = providedPort;
            }

            var logFile = args.FirstOrDefault(a => a.StartsWith("--log="));
            // Without --log every log call is a no-op, so call sites never need to check whether
            // logging is on.
            Action<string> log = _ => { };

            if (logFile != null)
            {
                // Timestamps are whole milliseconds from this date to DateTime.Now, which is local
                // time, so they follow the machine's clock and time zone rather than UTC.
                DateTime epoch = new DateTime(1970, 1, 1);
                var fname = logFile.Substring(6);
                // An async lambda stored in an Action<string> runs as async void. Callers return
                // before the append finishes, and with retries and delays, lines can reach the
                // file out of order.
                log = async (msg) =>
                {
                    try
                    {
                        // Each line is written as "<ms>::<msg>", with up to six attempts 500 ms
                        // apart.
                        await Retry(5, 500, () => File.AppendAllTextAsync(fname, $"{Math.Floor(DateTime.Now.Subtract(epoch).TotalMilliseconds).ToString()}::{msg}\n"));
                    }
                    catch (Exception) { } // the log file stayed unwritable: only this line is lost
                };
                // This hook is installed only when logging is on, and it records exceptions that
                // escape every handler.
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    log($"image-server unhandled error: {e.ExceptionObject.ToString()}");
                };
            }

            // Substring(6) skips "--oem=". Only the value "CY" turns on the two global flags; any
            // other value is just logged.
            var oemArg = args.FirstOrDefault(a => a.StartsWith("--oem="));
            if (oemArg != null)
            {
                var oem = oemArg.Substring(6);
                if (oem == "CY")
                {
                    Mode.ParseGEL = true;
                    GeneralIO.SupportIMG = true;
                }
                log("ImageServer.OEM=" + oem);
            }
            else
            {
                log("ImageServer.OEM=CALTADEX");
            }

            // The listener is disposed when Main returns, and the only return is the start-failure
            // path below.
            using var listener = new HttpListener();

            try
            {
                // The prefix binds to localhost only, so only requests addressed to that host name
                // are accepted.
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
            }
            catch (Exception e)
            {
                log($"Failed to start image-server - {e.Message}");
                // Exit code 9 tells the launching process that the listener could not start.
                return 9;
            }
            while (true)
            {
                
                // Blocks until the next request arrives; handling it below finishes before the
                // loop comes back here.
                var context = listener.GetContext();
                try
                {
                    log($"REQ {context.Request.RawUrl}");
                    // Wait() blocks this thread and wraps any failure in an AggregateException, so
                    // the logged and returned message is the wrapper's text, which includes the
                    // inner message.
                    process(context).Wait();
                }
                catch (Exception e)
                {
                    log($"REQ {context.Request.RawUrl};;ERROR {e.Message}");
                    try
                    {
                        // Setting the status fails if a handler has already started sending the
                        // response; the catch below absorbs that.
                        context.Response.StatusCode = 500;
                        byte[] response = Encoding.UTF8.GetBytes(e.Message);
                        context.Response.OutputStream.Write(response, 0, response.Length);
                    }
                    catch (Exception) { } // the response was sent or broken already: serve the next request
                }
                finally
                {
                    // Closing the stream finishes the response, whether it succeeded or failed. A
                    // failure here is ignored so the loop keeps serving.
                    try { context.Response.OutputStream.Close(); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Compares every page against the first one. The array must hold at least one page,
        /// because pages[0] is read without a check.
        /// </summary>
        private static bool allPageSizesAreTheSame(Page[] pages)
        {
            var w = pages[0].width;
            var h = pages[0].height;
            foreach (var page in pages)
            {
                if (page.width != w || page.height != h)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The path is lowercased, so "/Load" matches "/load". A path with no case writes nothing,
        /// and the response is then closed empty with the default status.
        /// </summary>
        private static async Task process(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            switch (request.Url.LocalPath.ToLower())
            {
                case "/load":
                    {
                        var path = request.QueryString["path"];
                        var slices = await srv.load(path);
                        // srv.load has already run at this point, so an image with mixed page
                        // sizes stays in the shared state even though the client gets a 500.
                        if (!allPageSizesAreTheSame(srv.image.page))
                        {
                            throw new InvalidOperationException("pages are different sizes");
                        }
                        await writeJson(ctx.Response, new { image = srv.image, slices = slices });
                        break;
                    }
                case "/imageinfo":
                    {
                        await writeJson(ctx.Response, new { path = srv.path, image = srv.image });
                        break;
                    }
                case "/autohistogram":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            // Deserialize returns null for a JSON body of "null", and the next
                            // call then receives a null slice.
                            var slice = JsonSerializer.Deserialize(body, typeof(ImageSlice)) as ImageSlice;
                            var response = srv.autoHistogram(slice);
                            await writeJson(ctx.Response, response);
                            break;
                        }
                    }
                case "/render":
                    {
                        var paramsRaw = request.QueryString["props"];

                        var props = JsonSerializer.Deserialize(paramsRaw, typeof(RenderBody)) as RenderBody;

                        // A width or height below 1 selects the whole first page. For example, r =
                        // (10, 10, 0, 5) becomes (0, 0, page[0].width, page[0].height).
                        var result = srv.render(props.slice, props.r.w < 1 || props.r.h < 1 ? new recti(0, 0, srv.image.page[0].width, srv.image.page[0].height) : props.r, props.outputWidth, props.saturationColor);
                        
                        // A non-empty fileOutput saves the rendered bytes to that path and returns
                        // only the path as JSON. Otherwise the bytes go back as the response body.
                        if (props.fileOutput is not null and { Length: > 0 })
                        {
                            await File.WriteAllBytesAsync(props.fileOutput, result);
                            await writeJson(ctx.Response, new { fileOutput = props.fileOutput });
                            break;
                        }
                        ctx.Response.ContentType = "image/png";
                        ctx.Response.ContentLength64 = result.Length;
                        await ctx.Response.OutputStream.WriteAsync(result, 0, result.Length);
                        break;
                    }
                case "/linecutout":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            // This route reads its parameters from the "props" query parameter,
                            // not from the request body.
                            var body = request.QueryString["props"];
                            var raw = JsonSerializer.Deserialize(body, typeof(LineCutoutBody)) as LineCutoutBody;
                            var result = srv.lineCutout(raw.slice, raw.points, raw.width);

                            ctx.Response.ContentType = "image/png";
                            ctx.Response.ContentLength64 = result.Length;
                            await ctx.Response.OutputStream.WriteAsync(result, 0, result.Length);
                            break;
                        }
                    }
                case "/histogram":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var b = JsonSerializer.Deserialize(body, typeof(HistogramBody)) as HistogramBody;

                            var result = srv.histogram(b.slice, b.buckets, b.roi);

                            await writeJson(ctx.Response, result);
                            break;
                        }
                    }
                case "/intensity":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var b = JsonSerializer.Deserialize(body, typeof(IntensityRequestBody)) as IntensityRequestBody;
                            // A point lookup needs both x and y. If either is missing, a grey
                            // value is used instead, and with neither the empty-message exception
                            // produces a 500.
                            if (b.x != null && b.y != null)
                            {
                                var result = srv.intensity(b.slice, b.x.Value, b.y.Value);
                                await writeJson(ctx.Response, result);
                            }
                            else if (b.grey != null)
                            {
                                var result = srv.intensity(b.slice, b.grey.Value);
                                await writeJson(ctx.Response, result);
                            }
                            else
                            {
                                throw new ArgumentException("");
                            }
                            break;
                        }
                    }
                case "/optimalrange":
                    {
                        // A missing or non-integer page value throws, and Main turns that into a
                        // 500 carrying the message.
                        if (int.TryParse(request.QueryString["page"], out var page))
                        {
                            var result = srv.optimalRange(page);
                            await writeJson(ctx.Response, result);
                            break;
                        }
                        throw new ArgumentException("page is not valid");
                    }
                case "/measure":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var raw = JsonSerializer.Deserialize(body, typeof(MeasureBody)) as MeasureBody;

                            var measurements = srv.measure(raw.slice, raw.background, raw.shapes);

                            await writeJson(ctx.Response, measurements);
                            break;
                        }
                    }
                case "/autotrace":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var raw = JsonSerializer.Deserialize(body, typeof(AutoTraceBody)) as AutoTraceBody;

                            var outline = srv.autoTrace(raw.slice, raw.x, raw.y, raw.threshold, raw.bounds);

                            await writeJson(ctx.Response, outline);
                            break;
                        }
                    }
                case "/falsecolors":
                    {
                        var falseColors = new Dictionary<string, object>();
                        // Each named map is sampled at 0, 0.25, 0.5, 0.75 and 1.0, so the client
                        // gets five preview colours per name.
                        foreach (var key in FalseColor.named.Keys)
                        {
                            falseColors.Add(key, new rgb[]
                            {
                                FalseColor.named[key](0),
                                FalseColor.named[key](0.25),
                                FalseColor.named[key](0.5),
                                FalseColor.named[key](0.75),
                                FalseColor.named[key](1.0),
                            });
                        }

                        await writeJson(ctx.Response, falseColors);
                        break;
                    }
                case "/detectcolonies":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(DetectColonyBody)) as DetectColonyBody;
                            var points = srv.detectColonies(o);
                            await writeJson(ctx.Response, points);
                            break;
                        }
                    }
                case "/estimatecolonydetectsensitivity":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(DetectColonyBody)) as DetectColonyBody;
                            // The ! operator only silences nullability warnings. A body that
                            // deserializes to null still throws when slice is read, which becomes
                            // a 500.
                            var sensitivityGuess = srv.estimateColonyCountingSensitivity(o!.slice.intensity, o.slice.page, CSpotDetectParams.fromJSON(o.detectParams));

                            await writeJson(ctx.Response, sensitivityGuess);
                            break;
                        }
                    }
                case "/processcolonies":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(ProcessColonyBody)) as ProcessColonyBody;
                            var processed = srv.processColonies(o!);

                            await writeJson(ctx.Response, processed);
                            break;
                        }
                    }
                case "/measurecolonies":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(MeasureColonyBody)) as MeasureColonyBody;
                            var measurements = srv.measureColonies(o!);

                            await writeJson(ctx.Response, measurements);
                            break;
                        }
                    }
                case "/splitcolonies":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(SplitColonyBody)) as SplitColonyBody;
                            var processed = srv.splitColonies(o!);

                            await writeJson(ctx.Response, processed);
                            break;
                        }
                    }
                case "/edit":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(EditInstruction)) as EditInstruction;
                            srv.editImage(o);
                            // After the edit, the reply is rebuilt from srv.image in the same
                            // {image, slices} shape that /load returns.
                            await writeJson(ctx.Response, imageInfoJson(srv.image));
                            break;
                        }
                    }
                case "/write":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(WriteImageBody)) as WriteImageBody;
                            await srv.write(o);
                            // Like /edit, the reply reflects srv.image after the write has
                            // completed.
                            await writeJson(ctx.Response, imageInfoJson(srv.image));
                            break;
                        }
                    }
                case "/remeta":
                    {
                        using (var ios = new StreamReader(request.InputStream))
                        {
                            var body = await ios.ReadToEndAsync();
                            var o = JsonSerializer.Deserialize(body, typeof(RewriteMetadataInstruction)) as RewriteMetadataInstruction;
                            // Metadata rewriting goes straight to the import API and does not read
                            // or change srv.
                            await Cy5Import.API.Meta.Rewrite(o);
                            await writeJson(ctx.Response, new { result = true });
                            break;
                        }
                    }
                case "/":
                    // Answers with a fixed version, which a client can use to check that the
                    // server is up.
                    await writeJson(ctx.Response, new { version = "1.1" });
                    break;
            }
        }

        /// <summary>
        /// Builds one default slice per page. Fluorescence colours are assigned only when there are
        /// at least two pages, so a single-page image keeps its default slice.
        /// </summary>
        private static object imageInfoJson(Image image)
        {
            var slices = image.page.Select(ImageSlice.defaultSlice).ToArray();
            if (slices.Length > 1)
            {
                slices = ImageSlice.assignFluorColors(slices);
            }
            return new
            {
                image = image,
                slices = slices
            };
        }

        private static async Task writeJson(HttpListenerResponse response, object x)
        {
            // Without this option, NaN or Infinity in a result would make serialization throw.
            // With it, they are written as the strings "NaN" and "Infinity".
            var json = JsonSerializer.Serialize(x, new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals });
            var buffer = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            // The content length is the count of UTF-8 bytes, which differs from the string length
            // when the JSON contains non-ASCII text.
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        }

    }
}
