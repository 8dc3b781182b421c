/*
 * Administration panel for a connected server. It manages users and passwords, password rules and
 * approval settings, archive volumes and the Windows service that runs the server. Its state comes
 * from a Connected DataContext, whose database and server config every handler reaches through
 * state, cfr and config. Database edits run through disableWhileUpdating, which opens the
 * connection, runs the change and then rebuilds the DataContext. Server-config edits go through
 * updateServerConfig, which changes the in-memory Config, saves it as server.config in the secure
 * folder and then rebuilds the DataContext the same way.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.Server;
using MainWindowState = CALTADEX.GxP.Server.UIContext;
using CALTADEX.UIKit.Controls;
using System.Diagnostics;
using System.Reflection;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// Interaction logic for AdminTool.xaml
    /// </summary>
    public partial class AdminTool : UserControl {
        public AdminTool() {
            // Stored as a resource under this exact key, holding the OEM service name.
            Resources.Add("initialSerivceName", OEM.ServiceName);
            // The chosen password expiry and minimum length, shown as their menus word them.
            Resources.Add("dayString", new CALTADEX.UIKit.TLValueConverter((v, _) => formatDayString((long)v)));
            // Both converters unbox the bound value as long, so the bound source must be a boxed
            // long; a boxed int would throw InvalidCastException.
            Resources.Add("lengthString", new CALTADEX.UIKit.TLValueConverter((v, _) => formatPasswordLengthString((long)v)));
            // The resources are added before InitializeComponent so that XAML lookups made while
            // the markup loads can find them.
            InitializeComponent();
        }

        public event EventHandler? Disconnect;

        /// <summary>
        /// Null whenever the DataContext is not a Connected state; config and cfr then throw
        /// NullReferenceException through the null-forgiving access.
        /// </summary>
        public MainWindowState.Connected? state { get => DataContext as MainWindowState.Connected; }

        public Config? config { get => state!.serverConfig; }

        public DBAPI? cfr { get => state!.cfr; }

        private void onAddUser(object sender, RoutedEventArgs e) {
            // A new user starts as an embedded user in domain "." with the approve
            // permission. The callback lets UserWindow check a typed password
            // against the database rules before it returns.
            var editor = new UserWindow(GxPUser.none with {
                domain = ".",
                name = "",
                userType = GxPUserType.Internal,
                permissions = GxPPermissions.Approve,
            }, pwd => CFRDB.openRunClose(cfr.connection, () => DBAPIRead.isPasswordUsable(cfr.connection, pwd)), true) { Owner = f.ui.findParent<Window>(this) };
            // The new user is only written when the window closes with a true result; a cancel or
            // a null result leaves the database alone.
            f.ui.showWindow(editor, (w, r) => {
                if (r == true) {
                    addUser(w.user(), w.password());
                }
            });
        }

        /// <summary>
        /// The duplicate check compares names only, so the same name in another domain still counts
        /// as a clash.
        /// </summary>
        private void addUser(GxPUser newUser, CFRHashedPassword password) {
            disableWhileUpdating("Add User", () => {
                // The early return only leaves the lambda, so disableWhileUpdating still rebuilds
                // the DataContext after the error message.
                if (DBAPIRead.users(cfr.connection).Any(x => x.name == newUser.name)) {
                    MessageBox.Show("User already exists", "Add User", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The insert runs inside a transaction callback on the connection that
                // disableWhileUpdating has already opened.
                CFRDB.transaction(cfr.connection, q => {
                    DBAPIWrite.addUser(q, newUser, password);
                });
            });
        }

        /// <summary>
        /// The dialog is modal, and the database is only touched after it closes with true.
        /// </summary>
        private void onEditUser(GxPUser u) {
            var editor = new UserWindow(u, pwd => CFRDB.openRunClose(cfr.connection, () => DBAPIRead.isPasswordUsable(cfr.connection, pwd)), false){Owner = f.ui.findParent<Window>(this)};
            if (editor.ShowDialog() == true) {
                var edited = editor.user();
                disableWhileUpdating("Update User", () => {
                    CFRDB.transaction(cfr.connection, q => {
                        DBAPIWrite.updateUser(q, edited);
                    });
                });
            }
        }

        private void onSetPassword(GxPUser user) {
            var stamp = DateTime.Now; // use same stamp for the password and the log
            // Windows-type users are turned away before any window opens.
            if (user.userType == GxPUserType.Windows) {
                MessageBox.Show("Windows passwords must be set externally.", "Set Password", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var pwdWnd = new PasswordWindow(user.name) {Owner = f.ui.findParent<Window>(this)};
            if (pwdWnd.ShowDialog() == true) {
                disableWhileUpdating("Set Password", () => {
                    // The password is checked again, this time against this user, once the
                    // connection is open. A returned message becomes an exception, so
                    // disableWhileUpdating shows it under "Set Password" and skips the refresh.
                    var err = DBAPIRead.isPasswordUsable(cfr.connection, user, pwdWnd.password);
                    if (err != null) {
                        throw new ApplicationException(err);
                    }
                    // The stored password is read before the transaction starts and is handed to
                    // setPassword together with the new one.
                    var oldPassword = DBAPIRead.getPassword(cfr.connection, user.name);
                    CFRDB.transaction(cfr.connection, q => {
                        DBAPIWrite.setPassword(q, user.name, oldPassword, pwdWnd.password, stamp);
                        // The log entry is written in the same transaction callback as the
                        // password change, with the shared stamp and the fixed vcuser "[admin]".
                        DBAPIWrite.recordLogEvent(q, new GxPLogEvent {
                            logaction = "SetPassword",
                            logcontent = $"user: {user.name}",
                            machine = Environment.MachineName,
                            timestamp = stamp,
                            vcuser = "[admin]",
                            winuser = Environment.UserName,
                        });
                    });
                    // Shown from inside disableWhileUpdating, so it appears before the DataContext
                    // refresh while the connection is still open.
                    MessageBox.Show("Password Changed", "Set Password", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
        }

        /// <summary>
        /// Any exception from opening the connection, from p or from rebuilding the state is caught
        /// and shown with the given title. In that case the DataContext keeps its old value.
        /// </summary>
        private void disableWhileUpdating(string errorMessageTitle, Action p) {
            try {
                CFRDB.openRunClose(cfr!.connection, () => {
                    p();
                    DataContext = MainWindowState.ConnectedState.updateWithConfig(state!);
                });
            } catch (Exception e) {
                MessageBox.Show(e.Message, errorMessageTitle);
            }
        }

        /// <summary>
        /// The choice -1 is stored as the text "-1" and shows as "any length", because
        /// formatPasswordLengthString treats any value of zero or less that way.
        /// </summary>
        private void onChoosePasswordLength(object sender, RoutedEventArgs e) {
            f.ui.showMenu(new int[] { -1, 4, 6, 8, 10, 12, 14, 16, 18, 20, 24, 32 }.Select(d =>
                f.ui.menuItem(formatPasswordLengthString(d), () => disableWhileUpdating("Update Config", () =>
                    CFRDB.transaction(cfr!.connection, q =>
                        DBAPIWrite.setupSetValue(q, "password-min-length", d.ToString() ?? ""))))
            ));
        }

        /// <summary>
        /// Each value is stored as its decimal text. For example 5*365 = 1825 is saved as "1825"
        /// and labelled "after 5 years", and -1 is labelled "never".
        /// </summary>
        private void onChoosePasswordExpiry(object sender, RoutedEventArgs e) {
            f.ui.showMenu(new int[] { -1, 7, 14, 30, 90, 180, 365, 730, 5*365, 10*365 }.Select(d =>
                f.ui.menuItem(formatDayString(d), () => disableWhileUpdating("Update Config", () =>
                    CFRDB.transaction(cfr!.connection, q =>
                        DBAPIWrite.setupSetValue(q, "password-expire-days", d.ToString() ?? ""))))
            ));
        }

        public static string formatPasswordLengthString(long len) {
            if (len <= 0) return "any length";
            return len + " characters";
        }

        /// <summary>
        /// Checks run from the largest unit down, using integer division. For example 730 gives
        /// "after 2 years", 365 is not above 365 and gives 365/30 = "after 12 months", 90 gives
        /// "after 3 months", 7 gives "after 7 days" and 1 gives "after 1 day". Zero and negatives
        /// give "never".
        /// </summary>
        public static string formatDayString(long days) {
            if (days > 365) return "after " + (days / 365).ToString() + " years";
            if (days > 30) return "after " + (days / 30).ToString() + " months";
            if (days > 1) return "after " + days.ToString() + " days";
            if (days > 0) return "after 1 day";
            return "never";
        }

        /// <summary>
        /// Only a Yes answer reaches the database; No leaves everything unchanged.
        /// </summary>
        private void onExpirePassword(GxPUser user) {
            if (MessageBox.Show(
                    $"Reset 'password-set' time for '{user.name}' to zero - this will force the user to set a new password on their next login.\r\n\r\nNOTE: THIS WILL HAVE NO EFFECT IF NO PASSWORD EXPIRY RULE IS SET\r\n\r\nContinue?",
                    "Expire Password", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question) == MessageBoxResult.Yes) {
                disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.expirePassword(q, user.name)));
            }
        }

        private void onUserMore(object sender, RoutedEventArgs e) {
            // The menu button's Tag carries the GxPUser that the menu acts on.
            f.ui.withTag<GxPUser>(sender, showUserMenu);
        }

        /// <summary>
        /// Entries that don't fit the user's type are null in the array. Internal users get Edit,
        /// Set Password and Expire, Windows users get Edit and Change Domain, and every user gets
        /// the activate toggle.
        /// </summary>
        private void showUserMenu(GxPUser user) {
            f.ui.showMenu(new[] {
                user.userType == GxPUserType.Internal || user.userType == GxPUserType.Windows ? f.ui.menuItem("Edit User", () => onEditUser(user)) : null,
                user.userType == GxPUserType.Internal ? f.ui.menuItem("Set Password", () => onSetPassword(user)) : null,
                user.userType == GxPUserType.Internal ? f.ui.menuItem("Expire Password", () => onExpirePassword(user)) : null,
                user.userType == GxPUserType.Windows ? f.ui.menuItem("Change Domain", () => f.ui.showWindow(new ChangeDomainWindow(user.name, user.domain), (wnd, result) => {
                    if (result == true) {
                        // A copy of the user that differs only in domain, written back through
                        // updateUser.
                        var edited = user with { domain = wnd.NewDomain };
                        disableWhileUpdating("Update User", () => {
                            CFRDB.transaction(this.cfr!.connection, q => {
                                DBAPIWrite.updateUser(q, edited);
                            });
                        });
                    }
                })) : null,
                f.ui.menuItem(user.active ? "De-activate user" : "Re-activate user", () => toggleUserActive(user)),
            });
        }

        /// <summary>
        /// The new flag is the negation of user.active as captured when the menu opened, not a
        /// value read fresh from the database.
        /// </summary>
        private void toggleUserActive(GxPUser user) {
            disableWhileUpdating("Updating user...", () => {
                CFRDB.transaction(cfr!.connection, q => {
                    DBAPIWrite.setUserActive(q, user.name, !user.active);
                });
            });
        }

        private void onSecureFolderMore(object sender, RoutedEventArgs e) {
            f.ui.showMenu(new[] {
                f.ui.menuItem("Access Log", onViewLog),
                f.ui.menuItem("Add Archive Volume", onAddArchiveVolume),
                f.ui.menuItem("Active Checkouts", onShowCheckouts) });
        }

        /// <summary>
        /// The button Tag holds the volume path, and every config entry equal to it is removed.
        /// </summary>
        private void onDeleteArchiveVolume(object sender, RoutedEventArgs e) {
            f.ui.withTag<string>(sender, vol => {
                updateServerConfig(c => { c.archiveVolumes = c.archiveVolumes.Where(x => x != vol).ToArray(); });
            });
        }


        /// <summary>
        /// The folder must exist when it is added; it is then appended at the end of the volume
        /// list.
        /// </summary>
        private void onAddArchiveVolume() {
            f.ui.showWindow(new ChooseFolderWindow() { Owner = f.ui.findParent<Window>(this) }, (w, r) => {
                if (r == true) {
                    if (!Directory.Exists(w.folder)) {
                        MessageBox.Show(w.folder + " does not exist", "Add Archive Volume", MessageBoxButton.OK, MessageBoxImage.Error);
                    } else {
                        updateServerConfig(c => { c.archiveVolumes = c.archiveVolumes.Concat(new[] { w.folder }).ToArray(); });
                    }
                }
            });
        }

        private void onChangeMandatoryApprovalComment(object sender, BoolEventArgs e) {
            // The flag is stored as bool.ToString() text, "True" or "False", and the same holds
            // for the other boolean settings below.
            disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.setupSetValue(q, "mandatory-approve-comment", e.Value.ToString())));
        }

        private void onChangeQCRequirement(object sender, BoolEventArgs e) {
            disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.setupSetValue(q, "require-qc", e.Value.ToString())));
        }

        private void onSetCalRequire(object sender, BoolEventArgs e) {
            disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.setupSetValue(q, "calibration-require", e.Value.ToString())));
        }

        private void onSetMixedCase(object sender, BoolEventArgs e) {
            disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.setupSetValue(q, "password-require-mixedcase", e.Value.ToString())));
        }

        private void onSetRequireNonalpha(object sender, BoolEventArgs e) {
            disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.setupSetValue(q, "password-require-nonalpha", e.Value.ToString())));
        }

        private void onSetPreventRepeats(object sender, BoolEventArgs e) {
            disableWhileUpdating("Update Config", () => CFRDB.transaction(cfr!.connection, q => DBAPIWrite.setupSetValue(q, "password-prevent-repeats", e.Value.ToString())));
        }

        private void onShowCheckouts() {
            f.ui.showWindow(new Checkouts(cfr!));
        }

        private void onChangeInactiveUserDisplay(object sender, BoolEventArgs e) {
            // Nothing is written here. The connection is opened only to rebuild the state with
            // showInactiveUsers changed.
            CFRDB.openRunClose(cfr!.connection, () => DataContext = MainWindowState.ConnectedState.updateWithConfig(state! with { showInactiveUsers = e.Value }));
        }

        private void onViewLog() {
            f.ui.showModelessWindow(new AccessLog(cfr!));
        }
        
        private void onInstallService(object sender, RoutedEventArgs e) {
            var myself = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            // When running from a build output folder whose path contains "Debug", the executable
            // is taken from the sibling ServiceWin project's Debug output, four levels up.
            // Otherwise it must sit next to this assembly.
            var serviceSource = myself.FullName.Contains("Debug") ?
                Path.Combine(myself.Parent!.Parent!.Parent!.Parent!.FullName, "ServiceWin", "bin", "Debug", "net10.0", "service-win.exe") :
                Path.Combine(myself.FullName, "service-win.exe");
            // The executable path and the -sf argument each sit inside backslash-escaped quotes,
            // so a path with spaces stays one quoted token inside the command string.
            var serviceCommand = $"\\\"{serviceSource}\\\" \\\"-sf={cfr!.secureFolder.secureFolder}\\\"";
            try {
                // The service name is saved to config only when install returns without throwing.
                WindowsService.install(_newServiceName.Text, serviceCommand);
                updateServerConfig(c => c.serviceName = _newServiceName.Text);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Install Windows Service", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void onUninstallService(object sender, RoutedEventArgs e) {
            try {
                // On success the stored service name is cleared.
                WindowsService.uninstall(config!.serviceName!);
                updateServerConfig(c => c.serviceName = null);
            } catch (WindowsServiceException ex) {
                // Exit code 1060 still clears the stored name; any other failure is shown and
                // leaves the config as it was.
                if (ex.exitCode == 1060) {
                    updateServerConfig(c => c.serviceName = null);
                } else {
                    MessageBox.Show(ex.Message, "Uninstall Windows Service", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void onStopService(object sender, RoutedEventArgs e) {
            try {
                // Uses the stored service name; a missing name is passed on as null.
                WindowsService.stop(config!.serviceName!);
                MessageBox.Show("Service Stopped", "Stop Windows Service", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Stop Windows Service", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void onStartService(object sender, RoutedEventArgs e) {
            try {
                WindowsService.start(config!.serviceName!);
                MessageBox.Show("Service Started", "Start Windows Service", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Start Windows Service", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void onQueryService(object sender, RoutedEventArgs e) {
            // The query output is shown in a window centred on the owner.
            f.ui.showWindow(new FixedWidthMessageBox(WindowsService.query(config!.serviceName!), "Query Service") { Owner = f.ui.findParent<Window>(this), WindowStartupLocation = WindowStartupLocation.CenterOwner });
        }

        /// <summary>
        /// The passed function changes the live Config object in place. The whole config is then
        /// saved to server.config in the secure folder, and the state is rebuilt on an open
        /// connection.
        /// </summary>
        private void updateServerConfig(Action<Config> updatefn) {
            updatefn(config!);
            var fn = Path.Combine(cfr!.secureFolder.secureFolder, "server.config");
            Config.xml(config!).Save(fn);
            CFRDB.openRunClose(cfr!.connection, () => DataContext = MainWindowState.ConnectedState.updateWithConfig(state!));
        }

        private void onSetConfigRemote(object sender, BoolEventArgs e) {
            updateServerConfig(c => c.remote = e.Value);
        }

        private void onChangeHTTPPort(object sender, RoutedEventArgs e) {
            // Casts the sender, so this handler only works on a TextBox; Config.def.httpPort goes
            // to the parser along with the text.
            updateServerConfig(c => { c.httpPort = f.parse.int_32(((TextBox)sender).Text, Config.def.httpPort); });
        }

        private void onChangeHTTPSPort(object sender, RoutedEventArgs e) {
            // Like the HTTP port handler, but using Config.def.httpsPort.
            updateServerConfig(c => { c.httpsPort = f.parse.int_32(((TextBox)sender).Text, Config.def.httpsPort); });
        }

        private void onSetConfigEnableHTTP(object sender, BoolEventArgs e) {
            updateServerConfig(c => c.http = e.Value);
        }

        private void onSetConfigEnableHTTPS(object sender, BoolEventArgs e) {
            updateServerConfig(c => c.https = e.Value);
        }

        private void onDisconnect(object sender, RoutedEventArgs e) {
            // Does nothing when no handler is attached.
            Disconnect?.Invoke(this, EventArgs.Empty);
        }
    }
}
