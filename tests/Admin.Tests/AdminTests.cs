/*
 * Tests of the admin tool's logic, each on its own SecureFolder that is disposed at the end. Users
 * and setup values are written through DBAPIWrite inside sf.write and read back through DBAPIRead
 * or the admin state types inside sf.read. They cover loading the connected state, administrator
 * sign-in, the assisted login's request and complement codes, user and password edits, password
 * expiry, setup keys, and the Windows service wrapper on a missing service.
 */
using Xunit;
using CALTADEX.GxP.Admin;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Server;
using CALTADEX.GxP.Server.UIContext;
using Support = CALTADEX.GxP.Client.AssistedLogin;

public class ConnectedStateTests {
    [Fact]
    public void updateWithConfig_reads_users_setup_and_server_config_of_the_secure_folder() {
        using var sf = new SecureFolder();
        // server.config is written into the secure folder, where updateWithConfig reads the server
        // settings from.
        Config.xml(new Config { archiveVolumes = ["/archive"], httpPort = 18080, remote = true, serviceName = "svc" })
            .Save(Path.Combine(sf.folder, "server.config"));
        sf.write(q => {
            DBAPIWrite.addUser(q, GxPUser.none with { name = "admin", domain = ".", permissions = GxPPermissions.Admin }, CFRCrypto.hash("pw"));
            DBAPIWrite.addUser(q, GxPUser.none with { name = "old", domain = "." }, CFRCrypto.hash("pw"));
            // old is deactivated so the test can see that the default listing leaves it out.
            DBAPIWrite.setUserActive(q, "old", false);
            // Setup values are stored as text; true.ToString() gives "True", which comes back as
            // setup.qc.
            DBAPIWrite.setupSetValue(q, "require-qc", true.ToString());
        });
        // updateWithConfig picks up this static server; it is reset in finally so that later tests
        // start without one.
        AppState.server = new GxPHTTPServer(sf.cfr);
        try {
            var st = sf.read(() => ConnectedState.updateWithConfig(sf.cfr));
            Assert.Same(sf.cfr, st.cfr);
            Assert.Same(AppState.server, st.server);
            // Only active users are listed by default.
            Assert.Equal(["admin"], st.users.Select(u => u.name));
            Assert.True(st.setup.qc);
            Assert.Equal(SCHEMA_VERSION.N, st.setup.dbver);
            Assert.Equal(["/archive"], st.serverConfig.archiveVolumes);
            Assert.Equal((18080, true, true, "svc"), (st.serverConfig.httpPort, st.serverConfig.remote, st.serverConfig.http, st.serverConfig.serviceName));

            // The "show inactive users" toggle keeps the rest of the state and lists every user.
            var all = sf.read(() => ConnectedState.updateWithConfig(st with { showInactiveUsers = true }));
            Assert.True(all.showInactiveUsers);
            // Sorted because the listing order is not what is tested.
            Assert.Equal(["admin", "old"], all.users.Select(u => u.name).Order());
        } finally {
            AppState.server = null;
        }
    }

    [Fact]
    public void sign_in_needs_an_administrator_and_offers_the_assisted_login_on_a_wrong_password() {
        using var sf = new SecureFolder();
        sf.write(q => {
            DBAPIWrite.addUser(q, GxPUser.none with { name = "admin", domain = ".", permissions = GxPPermissions.Admin }, CFRCrypto.hash("pw"));
            DBAPIWrite.addUser(q, GxPUser.none with { name = "ann", domain = ".", permissions = GxPPermissions.Approve }, CFRCrypto.hash("pw"));
        });
        var st = new PasswordChallenge(sf.cfr, "admin", false);
        string signIn(string user, string pwd) => sf.read(() => st.signInError(user, pwd));

        Assert.Null(signIn("admin", "pw"));
        Assert.Equal("Not an administrator", signIn("ann", "pw"));
        // An unknown user gets the same message as a wrong password.
        Assert.Equal("Incorrect Password", signIn("nobody", "pw"));
        // The error from a wrong password makes the forgot-password link visible; the
        // non-administrator error keeps it collapsed.
        var wrong = st with { error = signIn("admin", "bad") };
        Assert.Equal(System.Windows.Visibility.Visible, wrong.ForgotPasswordVisibility);
        Assert.Equal(System.Windows.Visibility.Collapsed, (st with { error = "Not an administrator" }).ForgotPasswordVisibility);
    }
}

public class AssistedLoginTests {
    [Fact]
    public void every_request_code_the_admin_can_show_has_its_complement_code() {
        var complement = new Dictionary<string, string> {
            ["AAAA-AAAA-AAAA-0001"] = "AAAA-AAAA-AAAA-0004",
            ["AAAA-AAAA-AAAA-0002"] = "AAAA-AAAA-AAAA-0001",
            ["AAAA-AAAA-AAAA-0003"] = "AAAA-AAAA-AAAA-0002",
            ["AAAA-AAAA-AAAA-0004"] = "AAAA-AAAA-AAAA-0003",
        };
        // 200 draws are expected to hit every key RandomKey can return; the test fails if any key
        // is missed or any other key appears.
        var drawn = Enumerable.Range(0, 200).Select(_ => Support.RandomKey()).Distinct().Order().ToArray();
        Assert.Equal(complement.Keys.Order(), drawn);
        Assert.All(drawn, request => Assert.Equal(complement[request], Support.GetComplementCode(request)));
    }
}

/// <summary>The admin's user and setting writes, made as the AdminTool handlers make them.</summary>
public class AdminWriteTests {
    static GxPUser newUser(string name) =>
        GxPUser.none with { domain = ".", name = name, userType = GxPUserType.Internal, permissions = GxPPermissions.Approve };

    [Fact]
    public void add_edit_change_domain_and_deactivate_users() {
        using var sf = new SecureFolder();
        sf.write(q => DBAPIWrite.addUser(q, newUser("ann"), CFRCrypto.hash("Secret1!")));
        // A Windows user is stored with CFRHashedPassword.none, having no local password.
        sf.write(q => DBAPIWrite.addUser(q, newUser("win") with { userType = GxPUserType.Windows, domain = "OLD" }, CFRHashedPassword.none));
        Assert.True(sf.read(() => DBAPIRead.validatePassword(sf.cfr.connection, "ann", "Secret1!")).validated);

        var ann = sf.read(() => DBAPIRead.user(sf.cfr.connection, "ann"));
        // updateUser writes back a whole record, so each change is made on a copy just read from
        // the database.
        sf.write(q => DBAPIWrite.updateUser(q, ann with { permissions = GxPPermissions.Approve | GxPPermissions.Admin }));
        var win = sf.read(() => DBAPIRead.user(sf.cfr.connection, "win"));
        sf.write(q => DBAPIWrite.updateUser(q, win with { domain = "CORP" }));
        // Toggles as the handler does; ann was added active, so this deactivates her.
        sf.write(q => DBAPIWrite.setUserActive(q, "ann", !ann.active));

        ann = sf.read(() => DBAPIRead.user(sf.cfr.connection, "ann"));
        Assert.True(ann.hasPermission(GxPPermissions.Admin));
        Assert.False(ann.active);
        // A deactivated user fails validation even with the right password.
        Assert.Equal("inactive user", sf.read(() => DBAPIRead.validatePassword(sf.cfr.connection, "ann", "Secret1!")).reason);
        Assert.Equal((GxPUserType.Windows, "CORP"), sf.read(() => DBAPIRead.user(sf.cfr.connection, "win")) is var w ? (w.userType, w.domain) : default);
    }

    [Fact]
    public void set_password_replaces_the_password_and_logs_it() {
        using var sf = new SecureFolder();
        sf.write(q => DBAPIWrite.addUser(q, newUser("ann"), CFRCrypto.hash("First-pass1")));
        var ann = sf.read(() => DBAPIRead.user(sf.cfr.connection, "ann"));

        // One timestamp serves the password change and the log event, so a search window of a day
        // either side finds the event.
        var stamp = DateTime.Now;
        sf.read(() => {
            // Null means the new password is accepted.
            Assert.Null(DBAPIRead.isPasswordUsable(sf.cfr.connection, ann, "Second-pass2"));
            var oldPassword = DBAPIRead.getPassword(sf.cfr.connection, "ann");
            // The password change and its log event are written in one transaction.
            CFRDB.transaction(sf.cfr.connection, q => {
                DBAPIWrite.setPassword(q, "ann", oldPassword, "Second-pass2", stamp);
                DBAPIWrite.recordLogEvent(q, new GxPLogEvent { logaction = "SetPassword", logcontent = "user: ann", machine = "m", timestamp = stamp, vcuser = "[admin]", winuser = "w" });
            });
            return 0;
        });

        Assert.True(sf.read(() => DBAPIRead.validatePassword(sf.cfr.connection, "ann", "Second-pass2")).validated);
        Assert.False(sf.read(() => DBAPIRead.validatePassword(sf.cfr.connection, "ann", "First-pass1")).validated);
        Assert.Contains(sf.read(() => DBAPIRead.accessEvents(sf.cfr.connection, stamp.AddDays(-1), stamp.AddDays(1)).ToArray()), e => e.logaction == "SetPassword");
    }

    [Fact]
    public void expire_password_takes_effect_only_under_an_expiry_rule() {
        using var sf = new SecureFolder();
        sf.write(q => DBAPIWrite.addUser(q, newUser("ann"), CFRCrypto.hash("pw")));
        // expirePassword alone does not lock the user out: without password-expire-days the
        // password still validates.
        sf.write(q => DBAPIWrite.expirePassword(q, "ann"));
        Assert.True(sf.read(() => DBAPIRead.validatePassword(sf.cfr.connection, "ann", "pw")).validated);
        // Under a 30-day rule the expired password is refused.
        sf.write(q => DBAPIWrite.setupSetValue(q, "password-expire-days", 30.ToString()));
        Assert.Equal("Password Expired", sf.read(() => DBAPIRead.validatePassword(sf.cfr.connection, "ann", "pw")).reason);
    }

    [Fact]
    public void setting_toggles_write_the_keys_that_the_setup_reads() {
        using var sf = new SecureFolder();
        string[] keys = ["mandatory-approve-comment", "require-qc", "password-require-mixedcase", "password-require-nonalpha", "password-prevent-repeats"];
        sf.write(q => {
            foreach (var k in keys) DBAPIWrite.setupSetValue(q, k, true.ToString());
            DBAPIWrite.setupSetValue(q, "password-min-length", 12.ToString());
            DBAPIWrite.setupSetValue(q, "password-expire-days", (5 * 365).ToString());
        });
        var setup = sf.read(() => DBAPIRead.setup(sf.cfr.connection));
        Assert.All(new[] { setup.mandatoryApprovalComment, setup.qc, setup.passwordMixedCase, setup.passwordNonAlpha, setup.passwordPreventRepeats }, Assert.True);
        // The numbers come back as long; 5 * 365 = 1825.
        Assert.Equal((12L, 1825L), (setup.passwordMinLength, setup.passwordExpireDays));
    }
}

public class WindowsServiceTests {
    [Fact]
    public void a_missing_service_fails_uninstall_with_its_exit_code_and_query_returns_text() {
        // A random name makes sure no service of that name exists.
        var name = "caltadex-admin-test-" + Guid.NewGuid().ToString("N");
        var e = Assert.Throws<WindowsServiceException>(() => WindowsService.uninstall(name));
        // uninstall reports failure through the exception's non-zero exit code, while query still
        // returns text for the missing service.
        Assert.NotEqual(0, e.exitCode);
        Assert.False(string.IsNullOrWhiteSpace(WindowsService.query(name)));
    }
}
