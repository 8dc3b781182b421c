/*
 * Provides a WPF control that runs activation through CLI in three ways: directly from the entered
 * code, by saving a request file, or by processing a chosen response file. Each handler disables
 * the control, awaits the CLI call, and reports a nonzero result code together with its output, or
 * a success message when the code is zero.
 */
using Microsoft.Win32;

using System;
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.HOGLIC
{
    public partial class Gui : UserControl
    {
        public Gui()
        {
            InitializeComponent();
        }

        private async void onActivate(object sender, RoutedEventArgs e)
        {
            // Disabling the whole control blocks repeat clicks and edits while the awaited call
            // runs.
            IsEnabled = false;
            // This is the same call onDelegate makes, but with an empty path instead of a chosen
            // file.
            CLIResult result = await CLI.activate(_code.Text, "");
            if(result.Code != 0)
            {
                MessageBox.Show(string.Format("{0}: {1}", result.Code, result.Output));
            }
            else
            {
                MessageBox.Show("Activation Complete");
            }
            IsEnabled = true;
        }
        private async void onDelegate(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Request Files | *.req";
            // Ticks count 100-nanosecond intervals, so each click proposes a different default
            // file name.
            dlg.FileName = String.Format("Request-{0}.req", DateTime.Now.Ticks);
            // ShowDialog returns a nullable bool, and cancelling skips the CLI call, though the
            // control is still re-enabled below.
            if (dlg.ShowDialog() == true)
            {
                CLIResult result = await CLI.activate(_code.Text, dlg.FileName);
                if (result.Code != 0)
                {
                    MessageBox.Show(string.Format("{0}: {1}", result.Code, result.Output));
                }
                else
                {
                    MessageBox.Show("Request Created");
                }
            }
            IsEnabled = true;
        }
        private async void onProcess(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Response Files | *.resp";
            if (dlg.ShowDialog() == true)
            {
                CLIResult result = await CLI.process(dlg.FileName);
                if (result.Code != 0)
                {
                    MessageBox.Show(string.Format("{0}: {1}", result.Code, result.Output));
                }
                else
                {
                    MessageBox.Show("Response Processed");
                }
            }
            IsEnabled = true;
        }
    }
}
