/*
 * Steps the admin window through screen states held in DataContext. The constructor shows the EULA
 * or calls connect. connect reads the folder's server.config off the UI thread and turns the
 * connection status into the next state. From there the handlers move between sign-in, assisted
 * login, initialise and update screens. Each handler casts DataContext to the state it expects, so
 * it works only while its own screen is shown. A successful sign-in ends in showConnected.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Server;
using CALTADEX.GxP.Server.UIContext;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// The admin program's window. Its screen follows DataContext: each Server.UIContext state selects
    /// one DataTemplate in MainWindow.xaml, and the admin screen itself is AdminTool (state Connected).
    /// </summary>
    public partial class MainWindow : Window {
        public MainWindow(string? secureFolder) {
            InitializeComponent();
            Title = vcserver.App.name + " - " + vcserver.App.version();
            // Nothing connects until the EULA has been accepted.
            if (CYEULA.acceptedEULA()) {
                connect(secureFolder);
            } else {
                setState(new PresentEULA(secureFolder));
            }
        }

        void setState(object st) {
            DataContext = st;
        }

        void onAcceptEULA(object sender, RoutedEventArgs e) {
            CYEULA.acceptEULA(true);
            connect(((PresentEULA)DataContext).folder);
        }

        void onRejectEULA(object sender, RoutedEventArgs e) {
            CYEULA.acceptEULA(false);
            Environment.Exit(24);
        }

        void onEULABrowserLoad(object sender, RoutedEventArgs e) {
            // The EULA page is an embedded resource of the entry assembly, streamed into the
            // browser once it has loaded.
            var stm = Assembly.GetEntryAssembly()!.GetManifestResourceStream("CALTADEX.GxP.Admin.eula-cy.html");
            ((WebBrowser)sender).NavigateToStream(stm);
        }

        /// <summary>
        /// Reads server.config for the archive volumes and opens the secure folder's database; the
        /// result picks the next screen. The folder is remembered once it connects.
        /// </summary>
        async void connect(string? folder) {
            if (string.IsNullOrWhiteSpace(folder)) {
                setState(new Disconnected(folder, null));
                return;
            }
            setState(new Connecting(folder));
            try {
                // Reading server.config also runs inside Task.Run. A missing or bad config file
                // throws into the catch below and shows as Disconnected with its message, and the
                // UI thread is never blocked.
                var r = await Task.Run(() => CFRConnect.connect(folder, Config.read(Path.Combine(folder, "server.config")).archiveVolumes));
                switch (r.status) {
                    case CFRConnectStatus.OK:
                        // Only a folder that connected successfully is remembered for the next
                        // start.
                        DefAT.secureFolder = folder;
                        setState(new PasswordChallenge(r.cfr, Environment.UserName, false));
                        break;
                    case CFRConnectStatus.FailNoSqlFile:
                        setState(new Uninitialised(folder));
                        break;
                    case CFRConnectStatus.FailInvalidDbVersion:
                        // A database older than SCHEMA_VERSION.N gives OldServer, which offers an
                        // update, and any other version gives NewServer. Example: version 3
                        // against N = 5 gives OldServer, and 6 gives NewServer.
                        setState(r.version < SCHEMA_VERSION.N ? new OldServer(folder, null) : new NewServer(folder));
                        break;
                    default:
                        setState(new Disconnected(folder, r.statusString));
                        break;
                }
            } catch (Exception x) {
                setState(new Disconnected(folder, x.Message));
            }
        }

        void onConnect(object sender, RoutedEventArgs e) {
            connect(f.ui.findChild<TextBox>(this, "_folder")!.Text.Trim());
        }

        async void onInitialise(object sender, RoutedEventArgs e) {
            var st = (Uninitialised)DataContext;
            setState(new Connecting(st.folder));
            // Initialising builds the database. On success the whole connect path runs again, so
            // the new database is checked like any other.
            var r = await Task.Run(() => CFRConnect.init(st.folder));
            if (r.status == CFRConnectStatus.OK) {
                connect(st.folder);
            } else {
                setState(new Disconnected(st.folder, r.statusString));
            }
        }

        async void onUpdate(object sender, RoutedEventArgs e) {
            var st = (OldServer)DataContext;
            setState(new Connecting(st.folder));
            try {
                await Task.Run(() => CFRConnect.update(st.folder));
                connect(st.folder);
            } catch (Exception x) {
                // A failed update keeps the OldServer screen with its error shown, so the update
                // can be tried again.
                setState(st with { updateError = x.Message });
            }
        }

        void onBack(object sender, RoutedEventArgs e) {
            // Back moves one screen toward Disconnected. Any other state, such as Connecting, is
            // kept as it is.
            setState(DataContext switch {
                AssistedLogin st => new PasswordChallenge(st.cfr, st.username, false),
                PasswordChallenge st => new Disconnected(st.SecureFolder, null),
                Uninitialised st => new Disconnected(st.folder, null),
                OldServer st => new Disconnected(st.folder, null),
                NewServer st => new Disconnected(st.folder, null),
                var st => st,
            });
        }

        async void onSignIn(object sender, RoutedEventArgs e) {
            var st = (PasswordChallenge)DataContext;
            var user = f.ui.findChild<TextBox>(this, "_user")!.Text.Trim();
            var pwd = f.ui.findChild<PasswordBox>(this, "_password")!.Password;
            // The screen is marked busy and any old error is cleared before the check. Only the
            // name goes into the state, never the password.
            setState(st with { username = user, checking = true, error = null });
            string? error;
            try {
                // signInError returns null on success, or else the reason. It runs off the UI
                // thread, with the database connection opened and closed around it.
                error = await Task.Run(() => CFRDB.openRunClose(st.cfr.connection, () => st.signInError(user, pwd)));
            } catch (Exception x) {
                error = x.Message;
            }
            if (error == null) {
                showConnected(st.cfr);
            } else {
                setState(st with { username = user, checking = false, error = error });
            }
        }

        void onForgotPassword(object sender, RoutedEventArgs e) {
            var st = (PasswordChallenge)DataContext;
            // Assisted login issues a fresh random request code. onAssistedLogin accepts only the
            // complement code derived from it, and checks it locally without the database.
            setState(new AssistedLogin(st.cfr, st.username, Client.AssistedLogin.RandomKey(), ""));
        }

        void onAssistedLogin(object sender, RoutedEventArgs e) {
            var st = (AssistedLogin)DataContext;
            var code = f.ui.findChild<TextBox>(this, "_code")!.Text.Trim();
            if (code == Client.AssistedLogin.GetComplementCode(st.requestCode)) {
                showConnected(st.cfr);
            } else {
                setState(st with { complementCode = code, error = "Incorrect Code" });
            }
        }

        void showConnected(DBAPI cfr) {
            try {
                // This runs on the UI thread, and the connection is opened only for the call that
                // builds the connected state from the config.
                setState(CFRDB.openRunClose(cfr.connection, () => ConnectedState.updateWithConfig(cfr)));
            } catch (Exception x) {
                setState(new Disconnected(cfr.secureFolder.secureFolder, x.Message));
            }
        }

        void onDisconnect(object? sender, EventArgs e) {
            // Disconnecting returns to the folder last stored in DefAT, not to a folder taken from
            // the current state.
            setState(new Disconnected(DefAT.secureFolder, null));
        }
    }
}
