/*
 * Dialog that checks the new password was typed twice the same and then hands the old and new
 * passwords to a caller-supplied async change, staying open with the error text if it fails. Its
 * displayed values live in a dictionary used as the DataContext.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.Kit;

namespace CALTADEX.GxP.VersionControl
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        TLDict _dc;
        Func<string, string, Task> _performChange;
        public ChangePasswordWindow(string username, Func<string, string, Task> performPasswordChange)
        {
            _performChange = performPasswordChange;
            // DataContext is set before InitializeComponent so bindings find the dictionary when
            // the markup loads.
            DataContext = _dc = new TLDict();
            this.username = username;

            InitializeComponent();
        }

        public string? error {
            get => _dc.objectForKey<string?>(nameof(error));
            private set => _dc[nameof(error)] = value;
        }
        public string username {
            get => _dc.objectForKey<string>(nameof(username));
            private set => _dc[nameof(username)] = value;
        }

        private async void onOK(object sender, RoutedEventArgs e)
        {
            if (_newPassword.Password != _repeatPassword.Password)
            {
                error = "New passwords do NOT match";
                return;
            }
            else
            {
                error = null;
            }
            // Disabling the window blocks a second OK click while the change is awaited.
            IsEnabled = false;

            try
            {
                await _performChange(_existingPassword.Password, _newPassword.Password);
                // Setting DialogResult closes the dialog with a true result, so this runs only on
                // success.
                DialogResult = true;
            } 
            catch (Exception x) {
                error = x.Message;
            }
            finally {
                IsEnabled = true;
            }
        }
    }
}
