/*
 * Password confirmation dialog for one user or, when user2 is given, two. It can also show
 * editable notes and an error message. Setting DataContext to the window lets markup bind to
 * user1, user2 and show2ndUser. Callers read Password1, Password2 and Notes after DialogResult is
 * set.
 */
using System.Windows;
using System.Windows.Input;

namespace CALTADEX.GxP.Client
{
    public partial class PasswordConfirm : Window
    {
        public PasswordConfirm( string error, bool showNotes, string notes, string user1, string user2 )
        {
            this.user1 = user1;
            this.user2 = user2;
            DataContext = this;
  
            InitializeComponent();

            // Notes are filled in even when hidden, so Notes returns the supplied text unchanged
            // in that case.
            _notes.Text = notes;

            if (!showNotes)
            {
                _notes.Visibility = Visibility.Collapsed;
                _notesLbl.Visibility = Visibility.Collapsed;
            }

            // A null or empty error collapses the error text entirely rather than showing a blank
            // line.
            if (error?.Length > 0)
            {
                _error.Text = error;
            }
            else
            {
                _error.Visibility = Visibility.Collapsed;
            }
        }

        public bool show2ndUser { get { return user2 != null; } }
        public string user1 { get; private set; }
        public string user2 { get; private set; }

        public string Password1
        {
            get
            {
                return _pwd1.Password;
            }
        }

        public string Password2
        {
            get
            {
                return _pwd2.Password;
            }
        }

        public string Notes
        {
            get
            {
                return _notes.Text;
            }
        }

        void onOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        void onCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Unlike NotesWindow, a plain Enter accepts the dialog here.
        /// </summary>
        void onKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DialogResult = true;
            }
        }

        void onFocusMe(object sender, RoutedEventArgs e)
        {
             ((FrameworkElement)sender).Focus();
        }
    }
}
