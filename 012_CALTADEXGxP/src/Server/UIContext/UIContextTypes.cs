using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Lib;
using System.Windows;
using CALTADEX.GxP.Comms;

namespace CALTADEX.GxP.Server.UIContext;

public record PresentEULA(string folder);

public record Disconnected(string folder, string error);

public record Uninitialised(string folder);

public record Connecting(string folder);

public record OldServer(string folder, string updateError);

public record NewServer(string folder);

public record PasswordChallenge(DBAPI cfr, string username, bool checking, string error = null) {
    /// <summary>
    /// Inputs stay disabled while a check is in progress.
    /// </summary>
    public bool EnabledUI { get => !checking; }
    public string SecureFolder { get => cfr.secureFolder.secureFolder; }
    /// <summary>
    /// The forgot-password link shows only when error is exactly "Incorrect Password"; null or any
    /// other text collapses it.
    /// </summary>
    public Visibility ForgotPasswordVisibility { get => error is "Incorrect Password" ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// Null when user is an administrator and pwd is their password, else the reason; the connection
    /// must be open. An unknown user and a wrong password both read "Incorrect Password", the error
    /// that offers the assisted login.
    /// </summary>
    public string signInError(string user, string pwd) {
        var u = DBAPIRead.user(cfr.connection, user);
        if (u == null) return "Incorrect Password";
        if (!u.hasPermission(GxPPermissions.Admin)) return "Not an administrator";
        var r = DBAPIRead.validatePassword(cfr.connection, user, pwd);
        if (r.validated) return null;
        return r.reason == "Incorrect Credentials" ? "Incorrect Password" : r.reason;
    }
}

public record AssistedLogin(DBAPI cfr, string username, string requestCode, string complementCode, string error = null);

/// <summary>
/// Signed in to a secure folder: the admin screen's data, built by ConnectedState.updateWithConfig.
/// </summary>
public record Connected(DBAPI cfr, bool showInactiveUsers, Config serverConfig, GxPSetupVals setup, GxPUser[] users) {
    public GxPHTTPServer server { get; init; }
}

/// <summary>
/// State shared by the admin program's screens: the GxP HTTP server running in this process, if any.
/// </summary>
public static class AppState {
    public static GxPHTTPServer server { get; set; }
}
