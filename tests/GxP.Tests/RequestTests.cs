using System.IO.Compression;
using System.Xml.Linq;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using Xunit;
using static ServerFixture;

/// <summary>
/// Every class in the "server" collection shares one ServerFixture, so all tests run serially
/// against one service process and one database. They see each other's users, settings and log
/// entries.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>One test per route and request type, over HTTP against service-win.</summary>
[Collection("server")]
public class RequestTests(ServerFixture s)
{
    [Fact]
    public async Task StatusRouteAndUnknownPathsAnswerSchema5()
    {
        // GetStringAsync throws on a non-success status, so an unknown path must answer BADREQ
        // with a success status to get past this call.
        var status = XElement.Parse(await s.http.GetStringAsync("/"));
        Assert.Equal("GxP", status.Name.LocalName);
        Assert.Equal("5", status.Attribute("schema")!.Value);
        var bad = XElement.Parse(await s.http.GetStringAsync("nothing"));
        Assert.Equal("BADREQ", bad.Name.LocalName);
        Assert.Equal("5", bad.Attribute("schema")!.Value);
    }

    [Fact]
    public async Task VersionIsSchema5()
    {
        var v = await s.req("version");
        Assert.Equal("CFRServer", v.Name.LocalName);
        Assert.Equal("5", v.Attribute("schema")!.Value);
    }

    [Fact]
    public async Task UnknownRequestTypeGetsTheErrorTheClientDetects()
    {
        // An unknown type must answer an ERROR element with a success status, because req calls
        // EnsureSuccessStatusCode and would throw otherwise.
        Assert.Equal("ERROR", (await s.req("nosuch")).Name.LocalName);
    }

    [Fact]
    public async Task UsersListsTheDatabaseUsers()
    {
        var users = (await s.req("users")).Elements().Select(CFRXML.user).ToArray();
        // Single throws unless exactly one user is named bob; the fixture seeds him with Author
        // plus SelfApprove.
        Assert.Equal(Author | GxPPermissions.SelfApprove, users.Single(u => u.name == "bob").permissions);
    }

    [Fact]
    public async Task ValidatePasswordChecksTheHashAndLogsTheLogin()
    {
        // Seeded users have the password name + "-Pass1".
        var ok = CFRXML.passwordValidationResult(await s.req("validatePassword", args("user", "ann", "password", "ann-Pass1")));
        Assert.True(ok.validated);
        Assert.Equal(GxPUserType.Internal, ok.userType);
        var bad = CFRXML.passwordValidationResult(await s.req("validatePassword", args("user", "pat", "password", "nope")));
        Assert.Equal("Incorrect Credentials", bad.reason);
        // Other tests write to the same log within this one-hour window, so these checks use
        // Contains rather than an exact list.
        var log = s.db(d => DBAPIRead.accessEvents(d.connection, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)).ToArray());
        Assert.Contains(log, e => e.vcuser == "ann" && e.logaction == "LogIn");
        Assert.Contains(log, e => e.vcuser == "pat" && e.logaction == "LogInFail");
    }

    [Fact]
    public async Task EmergencyAccessValidatesBothStandins()
    {
        // The answer holds one result per standin in order, user1 then user2. One wrong password
        // is enough to log EmergencyLogInFail against the requesting user eve.
        var r = (await s.req("validateEmercencyAccess", args("user", "eve", "user1", "ann", "password1", "ann-Pass1", "user2", "bob", "password2", "wrong")))
            .Elements().Select(CFRXML.passwordValidationResult).ToArray();
        Assert.True(r[0].validated);
        Assert.False(r[1].validated);
        Assert.Contains(s.db(d => DBAPIRead.accessEvents(d.connection, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)).ToArray()),
            e => e.vcuser == "eve" && e.logaction == "EmergencyLogInFail");
    }

    [Fact]
    public async Task EmergencyAccessNeedsTwoKnownStandins()
    {
        async Task<bool[]> validated(string user1, string user2) =>
            (await s.req("validateEmercencyAccess", args("user", "eve", "user1", user1, "password1", user1 + "-Pass1", "user2", user2, "password2", user2 + "-Pass1")))
            .Elements().Select(x => CFRXML.passwordValidationResult(x).validated).ToArray();
        // An unknown standin fails without failing the other one. Naming ann twice validates only
        // the first entry, so one person cannot stand in twice.
        Assert.Equal(new[] { false, true }, await validated("nobody", "bob"));
        Assert.Equal(new[] { true, false }, await validated("ann", "ann"));
        // An unknown user gets the same reason as a wrong password.
        Assert.Equal("Incorrect Credentials", s.db(d => DBAPIRead.validatePassword(d.connection, "nobody", "x")).reason);
    }

    [Fact]
    public async Task WindowsAuthFailureIsLogged()
    {
        // This request answers an empty body, which req turns into null.
        Assert.Null(await s.req("logWindowsAuthFailure", args("user", "eve", "error", "bad domain password")));
        Assert.Contains(s.db(d => DBAPIRead.accessEvents(d.connection, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)).ToArray()),
            e => e.logaction == "WindowsLoginFail" && e.logcontent == "bad domain password");
    }

    [Fact]
    public async Task AccessLogIsCommaSeparatedText()
    {
        // Logs ann in first, so the period holds at least one LogIn line for her.
        await s.req("validatePassword", args("user", "ann", "password", "ann-Pass1"));
        // Posted directly because the answer is CSV, and req would try to parse it as XML.
        var res = await s.http.PostAsync("req", new StringContent(new XElement("request", new XAttribute("type", "accessLog"), new XElement("period", "6")).ToString()));
        Assert.Equal("text/csv", res.Content.Headers.ContentType!.MediaType);
        var lines = (await res.Content.ReadAsStringAsync()).Split('\n');
        Assert.StartsWith("\"SYSTEM USER\",\"USER\"", lines[0]);
        Assert.Contains(lines, l => l.Contains("\"ann\"") && l.Contains("\"LogIn\""));
    }

    [Fact]
    public async Task SetPasswordChangesThePassword()
    {
        s.addUser("sam", GxPPermissions.None);
        // sam is added here so that changing his password leaves the seeded users' passwords as
        // other tests expect them.
        Assert.Equal("setpassword", (await s.req("setPassword", args("user", "sam", "oldPassword", "sam-Pass1", "newPassword", "Other-2"))).Name.LocalName);
        Assert.True(CFRXML.passwordValidationResult(await s.req("validatePassword", args("user", "sam", "password", "Other-2"))).validated);
        // After the change sam-Pass1 is no longer the current password, so this attempt is
        // refused.
        var wrongOld = await s.req("setPassword", args("user", "sam", "oldPassword", "sam-Pass1", "newPassword", "Third-3"));
        Assert.Equal("ERROR", wrongOld.Name.LocalName);
        Assert.StartsWith("Failed to verify existing password", wrongOld.Value);
    }

    [Fact]
    public async Task PushStoresAHashedZipAndPayloadReadsItBack()
    {
        // The name with a space travels percent-escaped in the filename header but is stored
        // unescaped in the zip.
        var p = await s.push("ann", ("a b.txt", "alpha"), ("c.ds", "gamma"));
        var zip = Path.Combine(s.folder, "payload", p.id + ".zip");
        Assert.Equal(CFRCrypto.fileHash(zip), p.hash);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "a b.txt", "c.ds" }, archive.Entries.Select(e => e.Name).ToArray());
        var back = CFRXML.payload(await s.req("payload", args("payloadID", p.id)));
        Assert.Equal(p.hash, back.hash);
        Assert.Equal("ann", back.user);
    }

    [Fact]
    public async Task PayloadContentSendsTheZip()
    {
        var p = await s.push("ann", ("x.txt", "xray"));
        // post is used instead of req because the body is zip bytes, not XML.
        var res = await s.post("payloadContent", args("payloadid", p.id));
        Assert.Equal("application/octet-stream", res.Content.Headers.ContentType!.MediaType);
        using var archive = new ZipArchive(new MemoryStream(await res.Content.ReadAsByteArrayAsync()));
        Assert.Equal("xray", new StreamReader(archive.GetEntry("x.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task ServerKeepsServingAfterAClientLeavesMidDownload()
    {
        // 18,000,000 random bytes become 24,000,000 Base64 characters. That is large enough that
        // the body is still being sent when the client leaves.
        var p = await s.push("ann", ("big.txt", Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18_000_000))));
        // A separate client reads only the headers and 10 bytes, then disposing it drops the
        // connection mid-body.
        using (var http = new HttpClient { BaseAddress = s.http.BaseAddress })
        using (var res = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, "req")
            { Content = new StringContent(new XElement("request", new XAttribute("type", "payloadContent"), args("payloadid", p.id)).ToString()) },
            HttpCompletionOption.ResponseHeadersRead))
            await res.Content.ReadAsStream().ReadAsync(new byte[10]);
        // The 20-second token makes a server stuck on the dropped send fail this test instead of
        // hanging it.
        Assert.Equal("GxP", XElement.Parse(await s.http.GetStringAsync("/", new CancellationTokenSource(20000).Token)).Name.LocalName);
    }

    [Fact]
    public async Task CreateProjectThenProjectAndProjectExists()
    {
        var p = await s.createProject("ann", "Gel A", "first gel");
        Assert.Equal(GxPProjectState.Active, p.state);
        var back = CFRXML.project(await s.req("project", args("projectID", p.id)));
        Assert.Equal(("Gel A", "first gel"), (back.name, back.notes));
        Assert.True(bool.Parse((await s.req("projectExists", args("projectName", "Gel A"))).Value));
        Assert.False(bool.Parse((await s.req("projectExists", args("projectName", "Gel Z"))).Value));
        // The same name again, with a payload id never pushed, answers ERROR.
        Assert.Equal("ERROR", (await s.req("createProject", new XElement("payload", "x"), new XElement("user", "ann"), new XElement("name", "Gel A"),
            new XElement("osuser", "os"), new XElement("machine", "m"))).Name.LocalName);
    }

    [Fact]
    public async Task CreateEmptyProjectStartsEmpty()
    {
        // Even an empty project needs a pushed payload, here a placeholder file.
        var payload = await s.push("ann", ("empty.placeholder", "Placeholder for empty project"));
        var p = CFRXML.project(await s.req("createEmptyProject", args("user", "ann", "name", "Empty B", "payload", payload.id, "osuser", "os", "notes", "")));
        Assert.Equal(GxPProjectState.Empty, p.state);
        var op = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single());
        Assert.Equal((GxPProjectEvent.Create, "[empty]"), (op.operation, op.extendedNotes));
    }

    [Fact]
    public async Task ProjectLogAnswersQueries()
    {
        var p = await s.createProject("bob", "Gel Log");
        // "Gel Lo" is only part of "Gel Log", so the name filter matches on part of the name.
        // Excluding Active afterwards filters the same project out.
        var q = new GxPProjectQuery { projectName = "Gel Lo", operationUser = "bob" };
        var logs = (await s.req("projectLog", CFRXML.projectQuery(q))).Elements().Select(CFRXML.projectLog).ToArray();
        Assert.Equal(p.id, logs.Single().project.id);
        Assert.Equal(GxPProjectEvent.Create, logs.Single().log.Single().operation);
        q.excludeProjectStates = [GxPProjectState.Active];
        Assert.Empty((await s.req("projectLog", CFRXML.projectQuery(q))).Elements());
    }

    [Fact]
    public async Task TransitionCheckoutCheckinSignoff()
    {
        var p = await s.createProject("ann", "Gel T");
        // The Create entry's payload is what gets checked out, while the checkin takes a newly
        // pushed one. Each transition answers the new state's name.
        var first = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single()).payloadID;
        Assert.Equal("CheckedOut", (await s.transition("ann", GxPProjectEvent.Checkout, p.id, first)).Value);
        var next = await s.push("ann", ("gel.tif", "edited"));
        Assert.Equal("Active", (await s.transition("ann", GxPProjectEvent.Checkin, p.id, next.id)).Value);
        // bob signs off because ann checked this payload in and lacks SelfApprove.
        Assert.Equal("Complete", (await s.transition("bob", GxPProjectEvent.Signoff, p.id, next.id, "fine")).Value);
        Assert.Equal(GxPProjectState.Complete, s.db(d => DBAPIRead.project(d.connection, p.id)).state);
        Assert.Equal(new[] { GxPProjectEvent.Create, GxPProjectEvent.Checkout, GxPProjectEvent.Checkin, GxPProjectEvent.Signoff },
            s.db(d => DBAPIRead.projectLog(d.connection, p.id).Select(o => o.operation).ToArray()));
    }

    [Fact]
    public async Task RecordIntegrationAddsAnOperation()
    {
        var p = await s.createProject("ann", "Gel I");
        var payload = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single()).payloadID;
        // The answer is "ok", and the logged extended notes join exe and args with one space.
        Assert.Equal("ok", (await s.req("recordIntegration", args("name", "CY.Inspect.View ReadOnly", "exe", "ImageInspector", "args", "-f gel.tif",
            "user", "ann", "projectid", p.id, "payloadid", payload, "osuser", "os", "machine", "m", "localpath", "/w"))).Value);
        var op = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Last());
        Assert.Equal((GxPProjectEvent.PerformIntegration, "ImageInspector -f gel.tif"), (op.operation, op.extendedNotes));
    }
}
