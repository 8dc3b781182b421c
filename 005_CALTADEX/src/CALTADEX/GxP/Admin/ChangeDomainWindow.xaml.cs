/*
 * Dialog showing a user's name and an editable domain; after OK sets DialogResult, the caller
 * reads NewDomain, trimmed.
 */
using System.Windows;

namespace CALTADEX.GxP.Admin {
    public partial class ChangeDomainWindow : Window {
        public ChangeDomainWindow(string name, string domain) {
            InitializeComponent();
            _user.Text = "User: " + name;
            _domain.Text = domain;
        }

        public string NewDomain => _domain.Text.Trim();

        void onOK(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
