/*
 * Sets up one GxP server for the tests and gives them ways to reach it. The fixture initialises a
 * fresh secure folder, writes six users with known passwords and picks a free loopback port. It
 * then starts service-win.dll under dotnet on that folder and blocks until the root page answers.
 * Tests then change settings and users through db/write, which open their own connection for each
 * call. They talk to the server through req, push, createProject and transition, which all build
 * the same XML request envelope. Dispose stops the process before deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using CALTADEX.GxP;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Server;
using Xunit;

/// <summary>
/// A secure folder made by CFRConnect.init, users added with DBAPIWrite, and service-win started on
/// it as a process on a free loopback port. Requests are built as 006 Client/Comms/ClientAPI.cs builds them.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// Author has no SelfApprove, so an Author cannot sign off a payload they checked in
    /// themselves; bob gets it added.
    /// </summary>
    public const GxPPermissions Author = GxPPermissions.AddProject | GxPPermissions.Checkout | GxPPermissions.CheckoutReadOnly | GxPPermissions.Approve | GxPPermissions.QC;
    /// <summary>
    /// Each fixture gets its own new temporary folder with a "gxp-" prefix, deleted in Dispose.
    /// </summary>
    public readonly string folder = Directory.CreateTempSubdirectory("gxp-").FullName;
    public readonly HttpClient http = new();
    readonly Process proc;

    public ServerFixture()
    {
        // The folder must initialise with status OK before any user can be written to its
        // database.
        var init = CFRConnect.init(folder);
        Assert.Equal(CFRConnectStatus.OK, init.status);
        // ann and bob can work on projects, eve only has Checkout, and lou, exp and pat have no
        // permissions; each gets the default password name + "-Pass1".
        foreach (var (name, perms) in new[] { ("ann", Author), ("bob", Author | GxPPermissions.SelfApprove), ("eve", GxPPermissions.Checkout),
                                               ("lou", GxPPermissions.None), ("exp", GxPPermissions.None), ("pat", GxPPermissions.None) })
            addUser(name, perms);

        // Binding port 0 makes the system pick a free port; the listener is stopped at once so the
        // server can bind the same port from server.config.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(Path.Combine(folder, "server.config"), Config.xml(new Config { httpPort = port }).ToString());
        http.BaseAddress = new Uri($"http://localhost:{port}/");

        // The "-sf=" argument points the server at the secure folder; its standard output is
        // redirected.
        proc = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "service-win.dll"), "-sf=" + folder])
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Reading and discarding the redirected output keeps the pipe from filling up and stalling
        // the server.
        proc.OutputDataReceived += (_, _) => { };
        proc.BeginOutputReadLine();
        // Polls the root page every 200 ms; the filter lets the exception escape once 100 retries
        // have passed or the process has exited, so a server that never starts fails construction.
        for (var i = 0; ; i++)
        {
            try { http.GetStringAsync("/").Wait(); break; }
            catch when (i < 100 && !proc.HasExited) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// The password is stored hashed with CFRCrypto.hash; without one, e.g. for "ann", it is
    /// "ann-Pass1".
    /// </summary>
    public void addUser(string name, GxPPermissions perms, string password = null) =>
        write(q => DBAPIWrite.addUser(q, GxPUser.none with { name = name, permissions = perms }, CFRCrypto.hash(password ?? name + "-Pass1")));

    public T db<T>(Func<DBAPI, T> f)
    {
        // Connects anew on every call and lets openRunClose open and close the connection around
        // f, so no connection is held between calls.
        var r = CFRConnect.connect(folder);
        return CFRDB.openRunClose(r.cfr.connection, () => f(r.cfr));
    }

    /// <summary>
    /// The queued writes run in one transaction; the 0 is returned only so db&lt;T&gt; can be
    /// reused.
    /// </summary>
    public void write(Action<DBCommandQueue> f) => db(d => { CFRDB.transaction(d.connection, f); return 0; });

    public void setting(string key, string value) => write(q => DBAPIWrite.setupSetValue(q, key, value));

    /// <summary>
    /// Every request carries the type attribute plus machine, Windows user, domain and local time
    /// in ticks, followed by the caller's elements.
    /// </summary>
    public Task<HttpResponseMessage> post(string type, params object[] content) =>
        http.PostAsync("req", new StringContent(new XElement("request", new XAttribute("type", type),
            new XElement("machine", Environment.MachineName), new XElement("winuser", Environment.UserName),
            new XElement("windomain", Environment.UserDomainName), new XElement("usertime", DateTime.Now.Ticks),
            content).ToString(), Encoding.UTF8, "text/xml"));

    /// <summary>Posts a request and reads the XML answer (null for an empty body).</summary>
    public async Task<XElement> req(string type, params object[] content)
    {
        var res = await post(type, content);
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadAsStringAsync();
        // Non-success status codes throw before the body is read; an empty body gives null instead
        // of a parse error.
        return body.Length > 0 ? XElement.Parse(body) : null;
    }

    /// <summary>
    /// Pairs names with values, e.g. args("user", "lou", "password", "x") gives
    /// &lt;user&gt;lou&lt;/user&gt; and &lt;password&gt;x&lt;/password&gt;; an odd count leaves a
    /// one-item chunk and p[1] throws.
    /// </summary>
    public static XElement[] args(params string[] kv) => kv.Chunk(2).Select(p => new XElement(p[0], p[1])).ToArray();

    /// <summary>POST /pushNewPayload as ClientAPI.pushNewPayload: one part per file, its name in a "filename" header.</summary>
    public async Task<GxPPayload> push(string user, params (string name, string text)[] files)
    {
        var parts = new MultipartContent();
        foreach (var f in files)
        {
            var part = new ByteArrayContent(Encoding.UTF8.GetBytes(f.text));
            // The file name is URI-escaped so any character survives in a header value.
            part.Headers.Add("filename", Uri.EscapeDataString(f.name));
            parts.Add(part);
        }
        // The user goes in the query string; the status code is not checked, and the body is
        // parsed as a payload straight away.
        var res = await http.PostAsync($"pushNewPayload?user={user}", parts);
        return CFRXML.payload(XElement.Parse(await res.Content.ReadAsStringAsync()));
    }

    public async Task<GxPProject> createProject(string user, string name, string notes = "")
    {
        var payload = await push(user, ("gel.tif", "pixels of " + name));
        // Each project starts from one pushed file, gel.tif, whose text includes the project name
        // so payloads differ between projects.
        return CFRXML.project(await req("createProject", new XElement("payload", payload.id), new XElement("user", user),
            new XElement("name", name), new XElement("osuser", "os"), new XElement("machine", "m"), new XElement("notes", notes),
            new XElement("extendednotes", "gel.tif")));
    }

    /// <summary>
    /// Fixed OS user, local path and machine values are sent, so tests vary only the event, user,
    /// IDs and notes.
    /// </summary>
    public Task<XElement> transition(string user, GxPProjectEvent ev, string projectID, string payloadID, string notes = "") =>
        req("transition", new XElement("event", ev.ToString()), new XElement("user", user), new XElement("notes", notes),
            new XElement("projectid", projectID), new XElement("payloadid", payloadID), new XElement("osuser", "os"),
            new XElement("localpath", "/work/p"), new XElement("machine", "m"));

    public void Dispose()
    {
        // service-win stops on SIGTERM as on Ctrl+C
        Process.Start("kill", ["-TERM", proc.Id.ToString()])!.WaitForExit();
        if (!proc.WaitForExit(10000)) proc.Kill();
        // The folder is removed only after the process has stopped, so none of its files are still
        // open.
        Directory.Delete(folder, true);
    }
}
