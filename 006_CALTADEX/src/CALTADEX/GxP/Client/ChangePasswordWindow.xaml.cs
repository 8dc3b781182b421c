/*
 * Runs a password-change dialog. It checks that the two new-password entries match, then awaits a
 * change function supplied by the caller. On success it closes with DialogResult true; on failure
 * it shows the exception message. The error and username values are held in a TLDict that also
 * serves as the binding DataContext.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CALTADEX.Kit;

namespace CALTADEX.GxP.Client
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        readonly TLDict _dc;
        Func<string, string, Task> _performChange;

        public ChangePasswordWindow(string username, Func<string/*current pass*/, string/*new pass*/, Task> performPasswordChange)
        {
            _performChange = performPasswordChange;
            // The DataContext and username are set before InitializeComponent, so the XAML
            // bindings find them when they load.
            DataContext = _dc = new TLDict();
            this.username = username;
            InitializeComponent();
        }

        /// <summary>
        /// Each setter stores its value in the dictionary under the property's own name.
        /// </summary>
        public string error { get => _dc.objectForKey<string>(); private set => _dc[nameof(error)] = value; }
        public string username { get => _dc.objectForKey<string>(); private set => _dc[nameof(username)] = value; }

        /// <summary>
        /// A mismatch is reported without calling the change function.
        /// </summary>
        async void onOK(object sender, RoutedEventArgs e)
        {
            if (_newPassword.Password != _repeatPassword.Password)
            {
                error = "New passwords do NOT match";
                return;
            }
            error = null;
            // Disabling the window stops a second submit while the change is awaited; finally
            // re-enables it whether the change succeeded or failed.
            IsEnabled = false;
            try
            {
                await _performChange(_existingPassword.Password, _newPassword.Password);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The window stays open after a failure, so the user can correct the input and
                // retry.
                error = ex.Message;
            }
            finally { IsEnabled = true; }
        }
    }
}
