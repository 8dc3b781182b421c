/*
 * Runs the built image server as a child process for the integration tests and gives them JSON
 * helpers. The constructor picks a port, starts the server and polls the root URL until it
 * answers. Get, Post and Load send requests through the shared HttpClient, fail the test on a
 * non-success status and return the parsed JSON. WriteTiff makes input images with the library's
 * own writer, and Dispose stops the process and deletes the image folder. Tests in the "server"
 * collection share one fixture instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CALTADEX.ImageLib;
using Xunit;

namespace ImageServer.Tests;

/// <summary>
/// Starts the real image server (ImageServer.dll, built beside the tests) with --oem=CY (or the given
/// arguments) on a free port in 5001..8999, and holds a folder for the images the tests make.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    readonly Process proc;
    public readonly HttpClient http;
    public readonly string dir = Directory.CreateTempSubdirectory("imgsrv").FullName;

    public ServerFixture() : this("--oem=CY") { }

    internal ServerFixture(string args)
    {
        int port = freePort();
        var dll = Path.Combine(AppContext.BaseDirectory, "ImageServer.dll");
        proc = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port={port} {args}") { UseShellExecute = false })!;
        http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        // Up to 100 tries 200 ms apart, about 20 seconds, before giving up.
        for (int i = 0; i < 100; i++)
        {
            // Connection errors while the server is still starting are ignored and retried.
            try { if (http.GetAsync("/").Result.IsSuccessStatusCode) return; }
            catch (Exception) { }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("image server did not start");
    }

    static int freePort()
    {
        // Starts at a random port and counts upward until a loopback listener can bind.
        for (int port = Random.Shared.Next(5001, 8000); ; port++)
        {
            try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return port; }
            catch (SocketException) { }
        }
    }

    public JsonElement Get(string url)
    {
        var r = http.GetAsync(url).Result;
        // The response body becomes the assertion message, so the server's error text appears when
        // a test fails.
        Assert.True(r.IsSuccessStatusCode, r.Content.ReadAsStringAsync().Result);
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement;
    }

    public JsonElement Post(string url, object body)
    {
        var r = http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        Assert.True(r.IsSuccessStatusCode, r.Content.ReadAsStringAsync().Result);
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement;
    }

    public JsonElement Load(string path) => Get("/load?path=" + Uri.EscapeDataString(path));

    /// <summary>A one-page image (grey or RGB, 8 or 16 bit) written by the project's own TIFF writer.</summary>
    public static async Task<string> WriteTiff(string path, int w, int h, int bits, int spp, Func<int, int, int, int> px)
    {
        // Samples are interleaved: channel c of pixel (x, y) sits at (y * w + x) * spp + c.
        var pixels = new ushort[w * h * spp];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int c = 0; c < spp; c++)
                    pixels[(y * w + x) * spp + c] = (ushort)px(x, y, c);
        var page = new Page
        {
            width = w, height = h, bitsPerSample = bits, samplesPerPixel = spp,
            metadata = new Dictionary<string, object>(), pixels = pixels, calibration = new ZeroCal((1 << bits) - 1),
        };
        await CALTADEX.ImageLib.TIFF.IO.write(new Image("TIFF", path, new[] { page }, CALTADEX.ImageLib.Mimera.MimeraHash.Verification.NotApplicable), path);
        return path;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored so the folder is still removed.
        try { proc.Kill(); } catch (InvalidOperationException) { }
        proc.Dispose();
        Directory.Delete(dir, true);
    }
}

/// <summary>The server holds one loaded image, so its tests run one after another.</summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
