/*
 * Dialog for choosing one user: text in the name box narrows the list, and OK or a double-click
 * closes it with a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CALTADEX.GxP.Lib;
using CALTADEX.Kit;

namespace CALTADEX.GxP.Client;

public partial class UserSelectWindow : Window
{
    private readonly GxPUser[] _all;

    public UserSelectWindow(GxPUser[] allUsers)
    {
        InitializeComponent();
        _all = allUsers;
        filter();
    }

    void filter() 
    {
        // Contains is case-sensitive, and an empty box matches every user.
        var us = _all.Where(u => u.name.Contains(_proj.Text)).ToArray();        
        DataContext = us;
        // Selecting the first match gives selectedUser a value whenever any user matches.
        if (us.Length > 0)
            _list.SelectedIndex = 0;
    }

    private void onNameTextChange(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        filter();
    }

    public GxPUser selectedUser => _list.SelectedItem as GxPUser;

    private void onOK(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void onDoubleClick(object sender, MouseButtonEventArgs e)
    {
        DialogResult = true;
    }
}
