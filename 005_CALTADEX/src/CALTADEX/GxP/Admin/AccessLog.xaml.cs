/*
 * Window listing access-log events from the database between two picked dates, with export of the
 * shown list as CSV. The list reloads whenever either date changes, the window loads, or refresh
 * is clicked. Each reload queries through openRunClose and reports failures in a message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Win32;
using CALTADEX.GxP;
using CALTADEX.GxP.Lib;
using static CALTADEX.GxP.SQL.CFRDB;
using static CALTADEX.GxP.SQL.DBAPIRead;

namespace CALTADEX.GxP.Admin;

public partial class AccessLog: Window {

  public AccessLog(CALTADEX.GxP.SQL.DBAPI cfr) {
    InitializeComponent();

    // Default range runs from thirty days ago to tomorrow.
    _from.SelectedDate = DateTime.Now.Subtract(TimeSpan.FromDays(30));
    _to.SelectedDate   = DateTime.Now.Add(TimeSpan.FromDays(1));

    _from.SelectedDateChanged += (_, __) => update(cfr);
    _to.SelectedDateChanged   += (_, __) => update(cfr);
    this.Loaded               += (_, __) => update(cfr);
    _refresh.Click            += (_, __) => update(cfr);

    _export.Click += (_, __) => {
      // Export does nothing unless the list holds events and both dates are set.
      if (!(_list.ItemsSource is IEnumerable<GxPLogEvent> events) || !_from.SelectedDate.HasValue || !_to.SelectedDate.HasValue) return;
      // Slashes from the short date format become dashes, since they cannot appear in file names.
      var d = new SaveFileDialog() { RestoreDirectory = true
                                   , Filter           = "CSV Files|*.csv|All Files|*.*"
                                   , Title            = "Export Access Log as CSV"
                                   , FileName         = $"{_from.SelectedDate.Value.ToShortDateString()} to {_to.SelectedDate.Value.ToShortDateString()}".Replace("/", "-")
                                   };
      if (d.ShowDialog() is true)
        try {
          using var w = new StreamWriter(d.FileName);
          // csvRow quotes every field and doubles inner quotes, so a"b becomes "a""b" and a null
          // field becomes "".
          w.WriteLine(csvRow(new[] { "SYSTEM USER", "USER", "MACHINE", "TIMESTAMP", "ACTION", "CONTENT" }));
          foreach (var e in events)
            w.WriteLine(csvRow(new[] { e.winuser, e.vcuser, e.machine, e.timestamp.ToString("g"), e.logaction, e.logcontent }));
        } catch (Exception x) { MessageBox.Show(x.Message, "Export CSV", MessageBoxButton.OK, MessageBoxImage.Error); }
    };
  }

  // update events list with events from database:

  void update(SQL.DBAPI cfr) {
    // Disabling blocks further clicks during the query, and finally re-enables the window even
    // after a failure.
    this.IsEnabled = false;
    try {
      // A cleared date makes the null-forgiving Value throw, which lands in the error box; the end
      // date gains one day.
      _list.ItemsSource = openRunClose<IEnumerable<GxPLogEvent>>(cfr.connection,
                            () => accessEvents(cfr.connection, _from.SelectedDate!.Value, _to.SelectedDate!.Value.Add(TimeSpan.FromDays(1)))
                          );
    } catch (Exception x) { MessageBox.Show("Refresh Failed: " + x.Message, vcserver.App.name, MessageBoxButton.OK, MessageBoxImage.Error);
    } finally { this.IsEnabled = true; }
  }

  // make CSV content row:
  
  internal static string csvRow(string[] cols) => string.Join(",", cols.Select(s => "\"" + s?.Replace("\"", "\"\"") + "\""));
}
