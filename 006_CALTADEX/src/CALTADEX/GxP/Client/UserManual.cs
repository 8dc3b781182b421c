/*
 * Opens help/index.html beside the executing assembly by passing its path to cmd.exe; if the start
 * fails, the error message and the path appear in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace CALTADEX.GxP.Client;

public static class UserManual
{
    public static void openUserManual()
    {
        var exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var helpPath = Path.Combine(exeDirectory, "help");
        helpPath = Path.Combine(helpPath, "index.html");
        // The quotes keep a path that contains spaces together as one argument.
        var args = "/c " + "\"" + helpPath + "\"";
        try
        {
            Process.Start("cmd.exe", args);
        }
        catch (Exception e) { MessageBox.Show(e.Message + Environment.NewLine + helpPath, "Help", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
