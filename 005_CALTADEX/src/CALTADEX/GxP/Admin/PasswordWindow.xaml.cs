using System.Windows;

namespace CALTADEX.GxP.Admin {
    /// <summary>
    /// Asks for a user's new password twice; the caller checks it against the password rules.
    /// </summary>
    public partial class PasswordWindow : Window {
        public PasswordWindow(string username) {
            InitializeComponent();
            _user.Text = "User: " + username;
        }

        public string password => _password1.Password;

        void onOK(object sender, RoutedEventArgs e) {
            if (_password1.Password != _password2.Password) {
                MessageBox.Show(this, "The passwords do not match", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            DialogResult = true;
        }
    }
}
