/*
 * Dialog that edits a copy of a user. The constructor fills the fields and one check box per
 * permission, and user() rebuilds the record from them. Only for a new internal user does OK check
 * and hash a password, which password() then returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// Edits a copy of a user. A new internal user also gets a password, checked by testPassword (which
    /// returns null when the password may be used, else the reason).
    /// </summary>
    public partial class UserWindow : Window {
        readonly GxPUser original;
        readonly Func<string, string> testPassword;
        readonly bool isNew;
        /// <summary>
        /// Stays none unless OK has accepted a new internal user's password.
        /// </summary>
        CFRHashedPassword hashed = CFRHashedPassword.none;

        public UserWindow(GxPUser u, Func<string, string> testPassword, bool isNew) {
            InitializeComponent();
            original = u;
            this.testPassword = testPassword;
            this.isNew = isNew;
            _name.Text = u.name;
            // The name can be typed only for a new user and is fixed for an existing one.
            _name.IsReadOnly = !isNew;
            _domain.Text = u.domain;
            _userType.ItemsSource = Enum.GetValues<GxPUserType>();
            _userType.SelectedItem = u.userType;
            // One Permission per flag except None, ticked when the user already has it; user() ORs
            // the ticked flags back together.
            perms = Enum.GetValues<GxPPermissions>().Where(p => p != GxPPermissions.None)
                .Select(p => new Permission { flag = p, on = u.hasPermission(p) }).ToArray();
            _permissions.ItemsSource = perms;
            // Called once by hand so that the password boxes start shown or hidden to match the
            // initial user type.
            onUserTypeChanged(this, null);
        }

        /// <summary>One check box of the permissions list.</summary>
        public class Permission {
            public GxPPermissions flag { get; init; }
            public bool on { get; set; }
        }

        readonly Permission[] perms;

        bool internalUser => _userType.SelectedItem is GxPUserType.Internal;

        void onUserTypeChanged(object sender, SelectionChangedEventArgs? e) {
            // Passwords are asked for only when the user is new and internal, so editing an
            // existing user never sets a password here.
            _passwords.Visibility = isNew && internalUser ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The edited copy of the user.</summary>
        public GxPUser user() => original with {
            name = _name.Text.Trim(),
            domain = _domain.Text.Trim(),
            userType = (GxPUserType)_userType.SelectedItem,
            permissions = perms.Where(p => p.on).Aggregate(GxPPermissions.None, (a, p) => a | p.flag),
        };

        /// <summary>The new user's password, hashed; none for Windows users.</summary>
        public CFRHashedPassword password() => hashed;

        void onOK(object sender, RoutedEventArgs e) {
            if (isNew && internalUser) {
                if (_password1.Password != _password2.Password) {
                    MessageBox.Show(this, "The passwords do not match", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Checked after the match test. Null from testPassword means the password is
                // accepted, and only then is it hashed.
                var err = testPassword(_password1.Password);
                if (err != null) {
                    MessageBox.Show(this, err, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                hashed = CFRCrypto.hash(_password1.Password);
            }
            DialogResult = true;
        }
    }
}
