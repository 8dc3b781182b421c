/*
 * Window that loads, once on construction, the projects in checked-out states and lists each with
 * the user and time of its latest log entry.
 */
using System;
using System.Linq;
using System.Windows;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.SQL;

namespace CALTADEX.GxP.Admin {
    /// <summary>Lists the projects that are checked out now, with who did the last operation and when.</summary>
    public partial class Checkouts : Window {
        public Checkouts(DBAPI cfr) {
            InitializeComponent();
            try {
                // The query runs inside openRunClose and is turned into an array before the
                // connection closes, so the projection afterwards runs in memory. Any failure
                // shows a message box and leaves the list unfilled.
                _list.ItemsSource = CFRDB.openRunClose(cfr.connection, () =>
                    DBAPIRead.projectLog(cfr.connection, new GxPProjectQuery { projectStates = GxPProject.checkedOutStates }, DateTime.Now).ToArray())
                    .Select(l => new { l.project.name, l.project.state, l.log.Last().user, l.log.Last().timestamp })
                    .ToArray();
            } catch (Exception x) { MessageBox.Show("Refresh Failed: " + x.Message, vcserver.App.name, MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
