/*
 * Checks the GxP server's password, transition and payload rules end to end: each test changes
 * setup values or user rows straight in the database through the shared fixture, posts XML
 * requests over HTTP, and compares the returned reason or ERROR text. Afterwards it reads the
 * database to confirm what the server recorded. All tests in the "server" collection share one
 * fixture and one server process. So every test that raises a setting puts it back in a finally
 * block, or later tests would inherit the lock count, expiry, password or QC rule.
 */
using System.Xml.Linq;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using Xunit;
using static ServerFixture;

/// <summary>The password, transition and payload rules the requests rest on, over HTTP.</summary>
[Collection("server")]
public class RuleTests(ServerFixture s)
{
    /// <summary>
    /// Returns only the reason parsed from the validatePassword answer, such as "OK" or "Incorrect
    /// Credentials", so asserts compare just the message.
    /// </summary>
    async Task<string> login(string user, string password) =>
        CFRXML.passwordValidationResult(await s.req("validatePassword", args("user", user, "password", password))).reason;

    /// <summary>
    /// Fails the test here if the server answered with anything but an ERROR element, then hands
    /// back the error text for the caller to compare.
    /// </summary>
    async Task<string> error(Task<XElement> answer)
    {
        var x = await answer;
        Assert.Equal("ERROR", x.Name.LocalName);
        return x.Value;
    }

    [Fact]
    public async Task WrongPasswordsCountToTheLock()
    {
        // With a lock count of 3, the third wrong password already answers "Account locked", and
        // even lou's real password (the fixture default lou-Pass1) is then refused.
        s.setting("password-lock-count", "3");
        try
        {
            Assert.Equal("Incorrect Credentials", await login("lou", "x"));
            Assert.Equal("Incorrect Credentials", await login("lou", "y"));
            Assert.StartsWith("Account locked", await login("lou", "z"));
            Assert.StartsWith("Account locked", await login("lou", "lou-Pass1"));
            // Four attempts were made but the test expects the stored fail count to stay at 3, the
            // attempt on the locked account not being counted.
            Assert.Equal(3, s.db(d => DBAPIRead.user(d.connection, "lou")).loginFails);
        }
        finally { s.setting("password-lock-count", "-1"); }
    }

    [Fact]
    public async Task ExpiredAndInactiveAccountsAreRefused()
    {
        // The first login succeeds; after expirePassword is written directly to the database, the
        // same password answers "Password Expired" while an expiry period is set.
        s.setting("password-expire-days", "30");
        try
        {
            Assert.Equal("OK", await login("exp", "exp-Pass1"));
            s.write(q => DBAPIWrite.expirePassword(q, "exp"));
            Assert.Equal("Password Expired", await login("exp", "exp-Pass1"));
        }
        finally { s.setting("password-expire-days", "-1"); }
        // ina is added after the expiry setting is reset, so only deactivation can explain the
        // refusal; its password is the default ina-Pass1.
        s.addUser("ina", GxPPermissions.None);
        s.write(q => DBAPIWrite.setUserActive(q, "ina", false));
        Assert.Equal("User deactivated", await login("ina", "ina-Pass1"));
    }

    [Fact]
    public async Task NewPasswordsMeetTheSetupRules()
    {
        // rita's starting password has mixed case, a non-alphanumeric and 11 characters, so it
        // satisfies every rule set just below.
        s.addUser("rita", GxPPermissions.None, "First!Pass1");
        s.setting("password-min-length", "10");
        s.setting("password-require-mixedcase", "True");
        s.setting("password-require-nonalpha", "True");
        s.setting("password-prevent-repeats", "True");
        try
        {
            Task<XElement> set(string old, string nw) => s.req("setPassword", args("user", "rita", "oldPassword", old, "newPassword", nw));
            // Each rejected password breaks one rule: "all!lower1x" has no capitals, "MixedCase12"
            // has no non-alphanumeric and "Ab!1" is under 10 characters; none is accepted, so the
            // old password stays First!Pass1.
            Assert.StartsWith("Password must contain a mix", await error(set("First!Pass1", "all!lower1x")));
            Assert.StartsWith("Password must contain non-alphanumeric", await error(set("First!Pass1", "MixedCase12")));
            Assert.StartsWith("Password must be at least 10", await error(set("First!Pass1", "Ab!1")));
            // A valid change to Second!Pass2, after which going back to First!Pass1 hits the
            // repeat rule.
            await set("First!Pass1", "Second!Pass2");
            Assert.Equal("Passwords cannot be re-used", await error(set("Second!Pass2", "First!Pass1")));
            // The refusal must also appear in the access log as SetPasswordFail for rita with the
            // message as content, searched within an hour either side of now.
            Assert.Contains(s.db(d => DBAPIRead.accessEvents(d.connection, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1)).ToArray()),
                e => e.vcuser == "rita" && e.logaction == "SetPasswordFail" && e.logcontent == "Passwords cannot be re-used");
        }
        finally
        {
            foreach (var k in new[] { "password-require-mixedcase", "password-require-nonalpha", "password-prevent-repeats" }) s.setting(k, "False");
            s.setting("password-min-length", "-1");
        }
    }

    [Fact]
    public async Task TransitionsNeedPermissionOwnershipAndAValidState()
    {
        // The new project's log holds a single entry, whose payload ID is used for every
        // transition below.
        var p = await s.createProject("ann", "Gel R");
        var first = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single()).payloadID;
        // eve holds only Checkout, so a Signoff is refused on permissions before any state check.
        Assert.Equal("access denied (permissions)", await error(s.transition("eve", GxPProjectEvent.Signoff, p.id, first, "ok")));
        // ann checked the payload in herself and lacks SelfApprove
        Assert.Equal("access denied (permissions)", await error(s.transition("ann", GxPProjectEvent.Signoff, p.id, first, "ok")));
        // Checkin without a prior Checkout is refused as a wrong state, not a permission fault.
        Assert.Equal("Invalid state for event", await error(s.transition("ann", GxPProjectEvent.Checkin, p.id, first)));
        await s.transition("ann", GxPProjectEvent.Checkout, p.id, first);
        // bob has the permissions but not ownership: only ann, who made the checkout or signoff
        // request, may cancel it.
        Assert.StartsWith("Ownership violation", await error(s.transition("bob", GxPProjectEvent.CancelCheckout, p.id, first)));
        await s.transition("ann", GxPProjectEvent.CancelCheckout, p.id, first);
        await s.transition("ann", GxPProjectEvent.RequestSignoff, p.id, first);
        Assert.StartsWith("Ownership violation", await error(s.transition("bob", GxPProjectEvent.CancelSignoffRequest, p.id, first)));
        await s.transition("ann", GxPProjectEvent.CancelSignoffRequest, p.id, first);
        // With mandatory approve comments, notes of a single space are treated as missing.
        s.setting("mandatory-approve-comment", "True");
        try
        {
            Assert.Equal("mandatory notes not provided", await error(s.transition("bob", GxPProjectEvent.Signoff, p.id, first, " ")));
        }
        finally { s.setting("mandatory-approve-comment", "False"); }
        // After every refusal and each cancelled step the project is back in Active.
        Assert.Equal(GxPProjectState.Active, s.db(d => DBAPIRead.project(d.connection, p.id)).state);
    }

    [Fact]
    public async Task SignoffOnlyOfTheLatestCheckin()
    {
        var p = await s.createProject("ann", "Gel S");
        var first = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single()).payloadID;
        await s.transition("ann", GxPProjectEvent.Checkout, p.id, first);
        // Checking in a second payload (v2) makes the first payload superseded.
        await s.transition("ann", GxPProjectEvent.Checkin, p.id, (await s.push("ann", ("gel.tif", "v2"))).id);
        Assert.Equal("Cannot sign off superseded checkins", await error(s.transition("bob", GxPProjectEvent.Signoff, p.id, first, "ok")));
    }

    [Fact]
    public async Task RequireQcSendsNewWorkToQc()
    {
        s.setting("require-qc", "True");
        try
        {
            var p = await s.createProject("ann", "Gel Q");
            // With require-qc on, a newly created project starts in AwaitingQC instead of Active.
            Assert.Equal(GxPProjectState.AwaitingQC, p.state);
            var first = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single()).payloadID;
            // The transition answer's text is the new state's name; bob's read-only checkout is
            // his, so ann can't cancel it, and his QCPass makes the project Active.
            Assert.Equal("QCCheckedOutReadonly", (await s.transition("bob", GxPProjectEvent.CheckoutReadonly, p.id, first)).Value);
            Assert.StartsWith("Ownership violation", await error(s.transition("ann", GxPProjectEvent.CancelCheckoutReadonly, p.id, first)));
            Assert.Equal("Active", (await s.transition("bob", GxPProjectEvent.QCPass, p.id, first)).Value);

            // An empty project created from a placeholder payload, then checked out and checked in
            // with real data, also goes back to AwaitingQC.
            var payload = await s.push("ann", ("empty.placeholder", "Placeholder for empty project"));
            var e = CFRXML.project(await s.req("createEmptyProject", args("user", "ann", "name", "Empty Q", "payload", payload.id, "osuser", "os")));
            await s.transition("ann", GxPProjectEvent.Checkout, e.id, payload.id);
            Assert.Equal("AwaitingQC", (await s.transition("ann", GxPProjectEvent.Checkin, e.id, (await s.push("ann", ("gel.tif", "data"))).id)).Value);
        }
        finally { s.setting("require-qc", "False"); }
    }

    [Fact]
    public async Task AlteredPayloadFileIsDetected()
    {
        var p = await s.createProject("ann", "Gel X");
        var first = s.db(d => DBAPIRead.projectLog(d.connection, p.id).Single()).payloadID;
        // Appending bytes to the stored payload zip changes its content, so both reading it and
        // checking it out report tampering and the project stays Active.
        File.AppendAllText(Path.Combine(s.folder, "payload", first + ".zip"), "tamper");
        Assert.StartsWith("Tampering Detected", await error(s.req("payloadContent", args("payloadid", first))));
        Assert.StartsWith("Tampering Detected", await error(s.transition("ann", GxPProjectEvent.Checkout, p.id, first)));
        Assert.Equal(GxPProjectState.Active, s.db(d => DBAPIRead.project(d.connection, p.id)).state);
    }
}
