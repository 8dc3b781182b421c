/*
 * Dialog for typing or browsing to a folder: browsing copies the chosen path into the text box,
 * and OK closes with a true result and the trimmed text in folder.
 */
using System.Windows;
using Microsoft.Win32;

namespace CALTADEX.GxP.Admin {
    public partial class ChooseFolderWindow : Window {
        public ChooseFolderWindow() {
            InitializeComponent();
        }

        public string folder => _folder.Text.Trim();

        void onBrowse(object sender, RoutedEventArgs e) {
            f.ui.showDialog(new OpenFolderDialog { Title = Title }, d => _folder.Text = d.FolderName);
        }

        void onOK(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
