using System.Windows;

namespace CALTADEX.GxP.Admin {
    /// <summary>A message box that shows its text in a fixed-width font, for command output.</summary>
    public partial class FixedWidthMessageBox : Window {
        public FixedWidthMessageBox(string text, string title) {
            InitializeComponent();
            _text.Text = text;
            Title = title;
        }
    }
}
