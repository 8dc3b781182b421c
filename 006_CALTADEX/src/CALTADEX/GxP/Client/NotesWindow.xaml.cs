/*
 * Dialog for typing free-text notes. The caller reads Notes once DialogResult is set by OK, Cancel
 * or Ctrl+Enter.
 */
using System.Windows;
using System.Windows.Input;
using CALTADEX.GxP.Client;

namespace CALTADEX.GxP.Client
{
    public partial class NotesWindow : Window
    {
        public NotesWindow()
        {
            InitializeComponent();
        }

        public string Notes
        {
            get
            {
                return _notes.Text;
            }
        }

        /// <summary>
        /// Moves keyboard focus to the element that raised the event. The cast throws if the sender
        /// is not a FrameworkElement.
        /// </summary>
        void onFocusMe(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).Focus();
        }

        void onOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        void onCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        void onKeyUp(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter (either Ctrl key) accepts, while a
            // plain Enter inserts a newline because the box accepts returns.
            bool ctrlPressed = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
            if ((e.Key == Key.Enter) && ctrlPressed)
            {
                DialogResult = true;
            }
        }
    }
}
