/*
 * Runs the client window as a chain of screens, each picked by the type of object put in
 * DataContext. At start it gates on either the EULA and CY license checks or the TL license check,
 * depending on OEM.isMimera(); both end in connectToSecureFolder with the URL saved by the last
 * successful connect. A local data folder is served through an in-process HTTP server held in the
 * static LocalServer.localServer, and anything else is treated as a server URL. After a connection
 * comes a normal or two-person emergency sign-in. A successful sign-in hosts a VersionControl
 * control, whose SignOut event leads back to the login screen on the same connection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Reflection;
using System.Windows.Controls;
using System.IO;

using CALTADEX;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Server;
using CALTADEX.GxP.Lib;
using ui = CALTADEX.f.ui;

using OEM = CALTADEX.GxP.OEM;

using CALTADEX.LicenseKit;
using CALTADEX.LicenseKit.UI;

namespace CALTADEX.GxP.Client {
    public partial class MainWindow : Window {

	public MainWindow() {
            // Resources are added before InitializeComponent so that the XAML can resolve these
            // keys while it loads.
            this.Resources.Add("visibleInIQTL", OEM.isMimera() ? Visibility.Visible : Visibility.Collapsed);
            this.Resources.Add("invisibleInIQTL", OEM.isMimera() ? Visibility.Collapsed : Visibility.Visible);
	    InitializeComponent();
            Title = OEM.SuiteName + " - " + vc.App.version();
            // Both start paths set their own checking or error screens and call
            // connectToSecureFolder only once the license has been accepted.
            if (OEM.isMimera()) {
                showCYEULA();
            } else {
                checkTLLicense();
            }
	}

	/// <summary>
	/// The window's whole UI follows DataContext. Each UIContext state type selects one
	/// DataTemplate in MainWindow.xaml, so changing screens means assigning a new state object.
	/// </summary>
	void setState(Object st) {
	    DataContext = st;
	}

	void onConnectToSecureFolder(Object sender, RoutedEventArgs e) {
            // The callback receives the UIContext.Disconnected object and retries with the url it
            // carries, so a failed connect can be retried from the same screen.
            ui.withTag<UIContext.Disconnected>(sender, (st) => connectToSecureFolder(st.url));
	}


        /// <summary>
        /// Any exception from connect becomes null, so the caller can show a plain "Cannot connect
        /// to server" state instead of the generic exception message from its own catch.
        /// </summary>
        static async Task<Comms.Client?> tryConnect(string url) {
            try {
                return await Comms.Client.connect(url);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Until the EULA is accepted, only the EULA screen is shown; onAcceptEULA records
        /// acceptance and continues into checkCYLicense.
        /// </summary>
        void showCYEULA() {
            if (!CYEULA.acceptedEULA()) {
                DataContext = new UIContext.PresentCYEULA();
            } else {
                checkCYLicense();
            }
        }

        /// <summary>
        /// Being async void, nothing can reach a caller, so every outcome becomes a screen: a
        /// missing or unreadable license config gives BadCYLicense with a null error, a rejection
        /// shows its message, and any other exception shows "Generic Fail".
        /// </summary>
        async void checkCYLicense() {
            UIContext.CheckingCYLicense st = new();
            DataContext = st;
            try {
                    var license = FlexNetLicense.licenseFileConfigPath();
                    if(!File.Exists(license)) {
                        DataContext = new UIContext.BadCYLicense() { error = null };
                        return;
                    }

                    var userLicense = FlexNetLicense.readConfig(license);
                    if(userLicense == null) {
                        DataContext = new UIContext.BadCYLicense() { error = null };
                        return;
                    }

                    try {
                        await FlexNetLicense.checkLicense(userLicense);
                        // On acceptance the window connects to MachineDefs.url, the URL stored by
                        // the last successful connectToSecureFolder.
                        connectToSecureFolder(MachineDefs.url);
                        return;
                    } catch(FlmLicenseRejection e) {
                        DataContext = new UIContext.BadCYLicense() { error = e.Message };
                        return;
                    }
            } catch {
                DataContext = new UIContext.BadCYLicense() { error = "Generic Fail" };
            }
        }

        // from: https://stackoverflow.com/questions/2191436/in-c-net-2-0-how-do-i-specify-a-relative-path
        static string tlacsPath() {
            // Candidates are tried in order and the first existing file wins. With the assembly in
            // C:\App\bin they are C:\App\bin\tlacs.exe, C:\App\tlacs.exe,
            // C:\App\resources\tlacs.exe, then a fixed absolute path.
            string? path = new String?[] {
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tlacs.exe"),
                Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "tlacs.exe"),
                Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "resources", "tlacs.exe"),
                "C:\\dev\\quanorel-code\\_modules\\LicenseKit\\tlacs\\win\\x64\\Release\\tlacs.exe"
            }
            .Where(x => File.Exists(x))
            .FirstOrDefault();
            
            // In checkTLLicense this exception is caught and shown on the BadTLLicense screen as
            // "License module missing".
            if (path == null) {
                throw new ApplicationException("License module missing");
            }
            
            return path;
        }

        /// <summary>
        /// Reuses the CheckingCYLicense screen as the waiting state. Any exception, including from
        /// tlacsPath, is shown as BadTLLicense with its message, while a completed check with a
        /// non-OK code is handled by ErrorOr.
        /// </summary>
        async void checkTLLicense() {
            UIContext.CheckingCYLicense st = new();
            DataContext = st;

            // check license
            try {
                ErrorOr(await LicIO.Check(tlacsPath(), Licensing.productID, Licensing.version), () => {
		    connectToSecureFolder(MachineDefs.url);
		});
            } catch (Exception e) {
                DataContext = new UIContext.BadTLLicense() { error = e.Message };
            }
        }

	async void connectToSecureFolder(string url) {
	    // Shows the Connecting screen first so the user sees progress while the awaits below run.
	    setState(new UIContext.Connecting() { url = url });
            string? connectURL = url;

	    try {
                // if path to data file dir - host configuration
		if(Directory.Exists(url) && !new Uri(url).IsUnc) {
                    var r = CFRConnect.connect(url);
                    if(r.status != CFRConnectStatus.OK) {		    
                        setState(new UIContext.Disconnected() { error = String.Format("Cannot serve folder: {0}, error: {1}", url, r.statusString) });
			return;
		    }

		    // Any previously served folder is stopped before the new server is created, so only
		    // one local server is held and port 17555 is free to reuse.
		    if(LocalServer.localServer != null) {
			LocalServer.localServer.stop();
		    }

		    LocalServer.localServer = new GxPHTTPServer(r.cfr);
		    LocalServer.localServer.start(false, 17555);
		    LocalServer.localServer.listen(_ => {});
                    // The client then talks to the local server over HTTP on the same port passed
                    // to start above.
                    connectURL = $"http://localhost:{17555}";
		}

		// at this stage - everything is retrieved, so connect to server
		var client = await tryConnect(connectURL);
		if (client == null) {
		    setState(new UIContext.Disconnected() { error = String.Format("Cannot connect to server " + url), url = url });
		    return;
		}

		Comms.ClientAPI api = new(client);
		// save URL
		MachineDefs.url = url;

		// get list of users
		GxPUser[] users = await signinableUsers(api);

		// work out best default username
		String user = MachineDefs.lastLogin;
		// The last login is matched case-insensitively, and the server's spelling is used: a
		// stored "ADMIN" with a server user "admin" gives "admin", and no match gives an empty
		// name.
		user = users.Select(u => u.name).Where(n => String.Compare(n, user, true) == 0).FirstOrDefault() ?? "";

		// configure login for connected API
		setState(new UIContext.LoggedOut() { cfr = api, user = user });

	    } catch(Exception e) {
                // Any failure in the sequence, including fetching the user list, returns to
                // Disconnected with the exception message and keeps the url for retry.
                setState(new UIContext.Disconnected() { error = String.Format("Cannot connect to URL ({0})", e.Message), url = url });
                return;
	    }
	}


	void onDisconnect(Object sender, RoutedEventArgs e) {
	    // disconnect server
	    if(LocalServer.localServer != null) {
		// The local server is stopped and cleared before the screen changes, so a later connect
		// starts fresh.
		LocalServer.localServer.stop();
		LocalServer.localServer = null;
	    }

            ui.withTag<UIContext.LoggedOut>(sender, (st) => {
		// set login state to disconnected
		setState(new UIContext.Disconnected() { url = st.cfr.baseURI });
            });	  
	}

	void onSignIn(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.LoggedOut>(sender, (st) => signIn(st.cfr, st.user));
	}

	/// <summary>
	/// Both a rejected password and any exception return to LoggedOut with "Invalid Credentials",
	/// keeping the typed name. The user list is fetched again on each attempt.
	/// </summary>
	async void signIn(Comms.ClientAPI cfr, String userName) {
            try {
		var users = await signinableUsers(cfr);
		// Here the name match is case-sensitive. An unmatched name is still sent to
		// validatePassword as GxPUser.none.
		var user = users.Any(u => u.name == userName) ? users.First(u => u.name == userName) : GxPUser.none ;

		// The LoggingIn screen is shown while the password check is awaited.
		setState(new UIContext.LoggingIn() { cfr = cfr, user = user });

		PasswordBox pwdBox = ui.findChild<PasswordBox>(this, "_pwdbox");
		if((await cfr.validatePassword(user, pwdBox.Password)).validated) {
		    MachineDefs.lastLogin = userName;
		    setState(new UIContext.LoggedIn() { cfr = cfr, user = user });
		} else {
		    setState(new UIContext.LoggedOut() { cfr = cfr, user = userName, error = "Invalid Credentials" });
		}

	    } catch(Exception) {
		setState(new UIContext.LoggedOut() { cfr = cfr, user = userName, error = "Invalid Credentials" });

	    }
	}


	void onMainwndSignOut(Object sender, EventArgs e) {
	    var versionControl = sender as VersionControl;

	    if(versionControl != null) {
		// Going back to LoggedOut reuses the VersionControl's client API and user name, so signing
		// out does not reconnect to the server.
		setState(new UIContext.LoggedOut() { cfr = versionControl.CFR, user = versionControl.User.name });
	    }

	    setState(new UIContext.LoggedOut() { cfr = versionControl!.CFR, user = versionControl.User.name, error = null });
	}

	void onLoginUILoad(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.LoggedOut>(sender, (st) => {
		PasswordBox pwdBox = ui.findChild<PasswordBox>(this, "_pwdbox");

		// With a prefilled user name, focus goes to the password box with its text selected, so
		// the password can be typed at once.
		if(st.user?.Length > 0) {
		    pwdBox.Focus();
		    pwdBox.SelectAll();
		}
	    });
	}

	void onPasswordKeyUp(Object sender, KeyEventArgs e) {
	    // Enter in the password box signs in with the name held in the current LoggedOut state.
	    ui.withTag<UIContext.LoggedOut>(sender, (st) => { if(e.Key == Key.Enter) { signIn(st.cfr, st.user); } });
        }
      
	void onMainUILoad(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.LoggedIn>(sender, (st) => {
		// The emergency alternate users are set only by the emergency path, and the SignOut
		// subscription is what returns this window to the login screen.
		VersionControl ctrl = new VersionControl(st.cfr, st.user, st.emergencyAlternateUser1, st.emergencyAlternateUser2);
		ctrl.SignOut += onMainwndSignOut;
		((Border)sender).Child = ctrl;	    
	    });
        }

	static async Task<GxPUser[]> signinableUsers(Comms.ClientAPI api) { 
	    // No filtering happens here; onEmergencyLogin narrows the list itself.
	    return (await api.users()).ToArray();
	}

        void chooseUser(GxPUser[] users, Action<GxPUser> ufn) {
            // ufn runs only when the dialog result is true, so cancelling leaves the current state
            // untouched.
            ui.showWindow<UserSelectWindow>(new UserSelectWindow(users) { Owner = ui.findParent<Window>(this) },
                            (w, result) => { if (result == true) { ufn?.Invoke(w.selectedUser); } });
        }

        void onChooseUser(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.LoggedOut>(sender, async (st) => chooseUser(await signinableUsers(st.cfr), (user) => {
                            // Picking a user replaces the state with a fresh LoggedOut that clears
                            // any error, and focuses the password box if one is found.
                            setState(new UIContext.LoggedOut() { cfr = st.cfr, error = null, user = user.name });
                            var pwdBox = ui.findChild<PasswordBox>(this, "_pwdbox"); if (pwdBox != null) { pwdBox.Focus(); }
                        }));
        }

        void onDrag(object sender, MouseButtonEventArgs e) {
            // A double left click toggles maximize, and any other press starts a window drag.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount > 1) {
                AdjustWindowSize();
            } else {
                this.DragMove();
            }
        }

        void CloseButton_Click(object sender, RoutedEventArgs e) {
            // Shuts down the whole application rather than only closing this window.
            Application.Current.Shutdown();
        }

        void MaximizeButton_Click(object sender, RoutedEventArgs e) {
            AdjustWindowSize();
        }

        void MinimizeButton_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState.Minimized;
        }

        void AdjustWindowSize() {
            if (WindowState == WindowState.Maximized) {
                WindowState = WindowState.Normal;
            } else {
                WindowState = WindowState.Maximized;
            }
        }

        void onSecurefolderKeyUp(Object sender, KeyEventArgs e) {
            if(e.Key == Key.Enter) {
                // Enter in the folder or URL box connects to exactly the typed text.
                connectToSecureFolder(((TextBox) sender).Text);
            }
        }
      
	void onEmergencyLogin(Object sender, RoutedEventArgs e) {
	    // Only active users other than the target user, whose permissions include the
	    // EmergencyLogin bit, may act as alternates. The mask test passes even when other
	    // permission bits are also set.
	    ui.withTag<UIContext.LoggedOut>(sender, async (state) => setState(new UIContext.EmergencySignIn() { cfr = state.cfr, user = state.user, permittedUsers = (await signinableUsers(state.cfr)).Where(
                                                                      u => u.active && u.name != state.user && (u.permissions & GxPPermissions.EmergencyLogin) == GxPPermissions.EmergencyLogin).ToArray() }));
        }

	/// <summary>
	/// Checks run in a fixed order: both alternates chosen, all three names known, two distinct
	/// alternates, both holding EmergencyLogin. Only then are the passwords checked.
	/// </summary>
	void onEmergencySignIn(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.EmergencySignIn>(sender, async (st) => {
		// no users selected
                if (st.alternateUser1 == null || st.alternateUser2 == null) {
                    setState(new UIContext.EmergencySignIn() { cfr = st.cfr, user = st.user, alternateUser1 = st.alternateUser1, alternateUser2 = st.alternateUser2, error = "Supply credentials for 2 users",
                            permittedUsers = st.permittedUsers });
                    return;
                }

		//fetch all users
		var users = await signinableUsers(st.cfr);

		var user1 = users.FirstOrDefault(u => u.name == st.alternateUser1);
		var user2 = users.FirstOrDefault(u => u.name == st.alternateUser2);
		var user = users.FirstOrDefault(u => u.name == st.user);

                // Rebuilds the state with every selection kept, so only the error text changes on
                // screen.
                void setError(String? error) => setState(new UIContext.EmergencySignIn() { cfr = st.cfr, user = st.user, alternateUser1 = st.alternateUser1, alternateUser2 = st.alternateUser2, permittedUsers = st.permittedUsers, error = error });

                if (user == null) {
                    setError("Target User: Invalid user");
                    return;
                }

		if(user1 == null) {
		    setError("User1: Invalid user");
		    return;
		}

		if(user2 == null) {
		    setError("User2: Invalid user");
		    return;
		}
                // Distinctness is checked by name, so one user cannot supply both approvals.
                if (user1.name == user2.name) {
                    setError("Provide credentials for 2 users with EmergencyLogin permission");
		    return;
		}

		if(!user1.hasPermission(GxPPermissions.EmergencyLogin)) {
                    setError("User1: lacks EmergencyLogin permission");
		    return;
		}

		if(!user2.hasPermission(GxPPermissions.EmergencyLogin)) {
                    setError("User2: lacks EmergencyLogin permission");
		    return;
		}

		// switch to login state before checking user password
		setState(new UIContext.LoggingIn() { cfr = st.cfr, user = user });
		
		PasswordBox pwdBox1 = ui.findChild<PasswordBox>(this, "_empwdbox1");
		PasswordBox pwdBox2 = ui.findChild<PasswordBox>(this, "_empwdbox2");

		// The two results are read by position, first for user1 and then for user2, matching the
		// order of the arguments.
		var result = (await st.cfr.validateEmergencyAccess(st.user, user1, pwdBox1.Password, user2, pwdBox2.Password)).ToArray();
		if(result[0].validated && result[1].validated) {
		    // login successful
		    setState(new UIContext.LoggedIn() { cfr = st.cfr, user = user, emergencyAlternateUser1 = user1, emergencyAlternateUser2 = user2 });
		} else {
                    // Only the failed users are named. If both fail the message reads "Password
                    // incorrect for A | Password incorrect for B", and if only the second fails
                    // just its part appears.
                    setError(string.Join(" | ", new String?[] { result[0].validated ? null : "Password incorrect for " + st.alternateUser1,
                                                                 result[1].validated ? null : "Password incorrect for " + st.alternateUser2 }
                        .Where(x => x != null)));
                }
            });
        }

        void onCancelEmergencySignin(Object sender, RoutedEventArgs e) {
            // Cancelling returns to the normal login with the target user still filled in.
            ui.withTag<UIContext.EmergencySignIn>(sender, st => setState(new UIContext.LoggedOut() { cfr = st.cfr, user = st.user }));
	}

	void onChooseAlternateUser1(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.EmergencySignIn>(sender, st => chooseUser(st.permittedUsers, user => {
                        // Picking for slot 1 the name already in slot 2 keeps the old slot 1
                        // value, so the chooser never puts one name in both slots.
                        var newAlternate1 = st.alternateUser2 == user.name ? st.alternateUser1 : user.name;
                        setState(new UIContext.EmergencySignIn() { cfr = st.cfr, error = null, user = st.user, alternateUser1 = newAlternate1, alternateUser2 = st.alternateUser2, permittedUsers = st.permittedUsers });
                        var pwdBox1 = ui.findChild<PasswordBox>(this, "_empwdbox1"); pwdBox1.Focus();
                    }));
        }

        void onChooseAlternateUser2(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.EmergencySignIn>(sender, st => chooseUser(st.permittedUsers, user => {
                        // This mirrors the rule for slot 1: a name already in slot 1 leaves slot 2
                        // unchanged.
                        var newAlternate2 = st.alternateUser1 == user.name ? st.alternateUser2 : user.name;
                        setState(new UIContext.EmergencySignIn() { cfr = st.cfr, error = null, user = st.user, alternateUser1 = st.alternateUser1, alternateUser2 = newAlternate2, permittedUsers = st.permittedUsers });
                        var pwdBox2 = ui.findChild<PasswordBox>(this, "_empwdbox2"); pwdBox2.Focus();
                    }));
        }

        void onChangePassword(Object sender, RoutedEventArgs e) {
            ui.withTag<UIContext.LoggedOut>(sender, (st) => {
                // A blank or whitespace user name does nothing, since there is no account to
                // change.
                if (st.user == null || st.user.Trim().Length < 1) return;
                // The dialog calls setPassword through the callback, and the confirmation box
                // appears only when ShowDialog returns true.
                bool? changed = new ChangePasswordWindow(st.user, async (oldPassword, newPassword) =>
                                await st.cfr.setPassword(st.user, oldPassword, newPassword))
                { Owner = ui.findParent<Window>(this) }.ShowDialog();
                if (changed == true) {
                    MessageBox.Show("Password Changed", OEM.SuiteName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        }

        void onUsernameKeyUp(Object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                // Enter in the user name box moves focus to the password box and selects its
                // content.
                var pwdBox = ui.findChild<PasswordBox>(this); pwdBox.Focus(); pwdBox.SelectAll();
            }
        }

        async void onResetCYLicense(Object sender, RoutedEventArgs e) {
            // Shows the checking screen while license configuration is awaited, then runs the full
            // check again.
            DataContext = new UIContext.CheckingCYLicense();
            await FlexNetLicense.configureLicense();
            checkCYLicense();
        }

        void onRetryCYLicense(Object sender, RoutedEventArgs e) {
            checkCYLicense();
        }

        void onCopyCYLicenseError(Object sender, RoutedEventArgs e) {
            // Copies the current BadCYLicense error text, or an empty string when it is null.
            Clipboard.SetText(((UIContext.BadCYLicense)DataContext)?.error ?? "");
        }
        
	void onHelp(Object sender, RoutedEventArgs e) {
            UserManual.openUserManual();
	}

	void onHelpKey(Object sender, KeyEventArgs e) {
	    // F1 opens the user manual, the same as the Help button.
	    if(e.Key == Key.F1) {
		onHelp(sender, e);
	    }
	}
      

        void onAcceptEULA(Object sender, RoutedEventArgs e) {
            // Acceptance is recorded before the license check so the EULA is not shown on later
            // starts.
            CYEULA.acceptEULA(true);
            checkCYLicense();
        }

        void onRejectEULA(Object sender, RoutedEventArgs e) {
            // The rejection is recorded and the process ends at once with exit code 24.
            CYEULA.acceptEULA(false);
            Environment.Exit(24);
        }

        void onEULABrowserLoad(Object sender, RoutedEventArgs e) {
            // The EULA page is read from an embedded resource of the entry assembly and streamed
            // into the browser control.
            var stm = Assembly.GetEntryAssembly().GetManifestResourceStream("CALTADEX.CFR.VersionControl.eula-cy.html");
            ((WebBrowser)sender).NavigateToStream(stm);
        }

        void onRetryTLLicense(Object sender, RoutedEventArgs e) {
            checkTLLicense();
        }
        
        void onConfigureTLLicense(Object sender, RoutedEventArgs e) {
            // The setup dialog is modal and does not re-run the license check; onRetryTLLicense
            // does that.
            var licenseSetup = new LicenseSetupWindow(tlacsPath(), "gxp-client", "1.0");
            licenseSetup.Owner = this;
            licenseSetup.ShowDialog();
        }

        void ErrorOr(LicenseResult result, Action onSuccess) {
            // Any code other than OK leaves the BadTLLicense screen showing the code and tool
            // output, so the app stops before connecting.
            if (result.Code != LicenseResultCode.OK) {
                // block from showing the rest of the app
                DataContext = new UIContext.BadTLLicense() { error = $"Error {result.Code}; {result.Output}" };
            } else {
                // Invoke the success method
                onSuccess.Invoke();
           }
        }
    }
}
