/*
 * Drives the license setup window. Its button handlers combine the activation key, the product and
 * version given at construction, and an optional file path, then await the matching LicIO call and
 * report the result in a message box. Acquire and Return first validate the key and may ask where
 * to save a delegated request file. Process Request and Integrate Response use the path in the
 * filename box, which the browse handler fills. Check needs no key. The handlers are async void,
 * so the UI thread stays free while TLACS runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace CALTADEX.LicenseKit.UI
{
    /// <summary>
    /// Interaction logic for LicenseUI.xaml
    /// </summary>
    public partial class LicenseSetupWindow : Window
    {
        public LicenseSetupWindow(string tlacs, string product, string version)
        {
            TLACS = tlacs;
            Product = product;
            Version = version;
            InitializeComponent();
        }

        public string TLACS { get; private set; }
        public string Product { get; private set; }
        public string Version { get; private set; }
        /// <summary>
        /// The key is read fresh from the text box on each access and trimmed, so surrounding
        /// spaces neither count toward the length check nor reach TLACS.
        /// </summary>
        private string ActivationKey => _activationKey.Text.Trim();

        private bool ValidateKey()
        {
            // Test the key.
            if (ActivationKey.Length < 5)
            {
                MessageBox.Show("Invalid Activation Key", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        private string BrowseForRequestFile()
        {
            // An empty string comes back when the delegate box is unchecked or the dialog is
            // cancelled, and that empty path is still passed to TLACS as the request-file
            // argument.
            if (_delegateCheck.IsChecked != true) return "";
            // Show the delegate request file form.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = "tlacs-req",
                Filter = "Delegated Request File|*.tlacs-req|All Files|*.*",
                RestoreDirectory = true,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }
            return "";
        }

        private static void ProcessTLACSResult(LicenseResult result)
        {
            // Process the result from TLACS.
            if (result.Code == 0)
            {
                MessageBox.Show("Sync Complete", "License Setup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"License function failed with error: {result.Code}\n{result.Output}", "License Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OnAcquire(object sender, RoutedEventArgs e)
        {
            if (!ValidateKey()) return;

            // Get optional filename.
            string outfile = BrowseForRequestFile();
            ProcessTLACSResult(await LicIO.Acquire(TLACS, ActivationKey, Product, Version, outfile));
        }

        private async void OnReturn(object sender, RoutedEventArgs e)
        {
            if (!ValidateKey()) return;

            // Get optional filename.
            string outfile = BrowseForRequestFile();
            ProcessTLACSResult(await LicIO.Return(TLACS, ActivationKey, Product, Version, outfile));
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // Browse for response file.
            var dlg = new OpenFileDialog
            {
                Filter = "Delegated Activation Files|*.tlacs-resp;*.tlacs-req|All Files|*.*",
                RestoreDirectory = true,
                Multiselect = false
            };
            // Cancelling the dialog clears the filename box, so the process and integrate handlers
            // then do nothing.
            _filename.Text = dlg.ShowDialog() == true ? dlg.FileName : "";
        }

        private async void OnProcessRequest(object sender, RoutedEventArgs e)
        {
            string filename = _filename.Text.Trim();
            // An empty or whitespace-only path skips the call without showing any message.
            if (filename.Length > 0)
            {
                ProcessTLACSResult(await LicIO.Proxy(TLACS, filename));
            }
        }

        private async void OnIntegrateResponse(object sender, RoutedEventArgs e)
        {
            string filename = _filename.Text.Trim();
            if (filename.Length > 0)
            {
                ProcessTLACSResult(await LicIO.Process(TLACS, filename));
            }
        }

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            var result = await LicIO.Check(TLACS, Product, Version);
            // A nonzero code is shown with the information icon rather than the error icon used by
            // the other handlers.
            if (result.Code != 0)
            {
                MessageBox.Show($"License Invalid: {result.Code}\n{result.Output}", "License Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("License Verified", "License Check", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
