/*
 * Main signed-in view: it hosts a ProjectsDisplay and manages the user's list of named project
 * filters. Bindable values live in _dc, which is also the DataContext; its PropertyChanged handler
 * passes each new activeFilter to the projects display, refreshes the list and stores the filter
 * name. Each filter edit builds a new immutable list, assigns it back to filters, then saves every
 * entry except the search-results one through defs. The user menu opens settings, downloads access
 * logs when the user holds the AccessLog permission, and raises SignOut.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using CALTADEX.f;
using Microsoft.Win32;
using CALTADEX.GxP.Client.Comms;
using CALTADEX.GxP.Lib;
using CALTADEX.Kit;
using UI = CALTADEX.f.ui;

namespace CALTADEX.GxP.Client;

public partial class VersionControl : UserControl
{
    /// <summary>
    /// Reserved name for the single unsaved ad-hoc search, which is kept at index 0 and is left out
    /// of saving and export.
    /// </summary>
    private static readonly string searchResultsFilterName = "SEARCH RESULTS";

    /// <summary>
    /// Keyed store behind the bindable properties; assigning activeFilter here is what starts the
    /// constructor's handler.
    /// </summary>
    private readonly TLDict _dc = new TLDict();
    private readonly ProjectsDisplay _projects;
    private readonly UserDefs defs;

    public Filter activeFilter
    {
        get { return (Filter)_dc["activeFilter"]; }
        set { _dc["activeFilter"] = value; }
    }

    /// <summary>
    /// Only these filters are persisted, so ad-hoc search results never outlive the session.
    /// </summary>
    public IEnumerable<Filter> savableFilters 
    {
        get { return filters.Where(df => df.displayName != searchResultsFilterName); }
    }

    public ImmutableList<Filter> filters
    {
        get { return _dc.objectForKey<ImmutableList<Filter>>("filters"); }
        set { _dc["filters"] = value;  }
    }

    /// <summary>
    /// Reads filter elements from the chosen XML file and lets the user pick among them, with the
    /// predicate flagging names already in use. The Where runs lazily against the captured
    /// currentFilters, which the loop reassigns, so a second picked filter named "A" is skipped
    /// once the first "A" has been added. Any load or parse exception is shown as an import error.
    /// </summary>
    void onImportFilters()
    {
        var d = new OpenFileDialog();
        d.Title = "Import Filters";
        d.Filter = "Filter XML|*.xml";
        d.RestoreDirectory = true;
        if (d.ShowDialog() == true)
        {
            try
            {
                var topLevel = XElement.Load(d.FileName);
                var currentFilters = filters;
                var importFilters = new ImportFiltersWindow(topLevel.Elements("filter").Select(xml => Filters.filter(xml)).ToArray(), (df) => { return !filters.Any(x => x.displayName == df.displayName); });
                if (importFilters.ShowDialog() == true)
                {
                    foreach (var f in importFilters.selectedFilters.Where((df) => { return !currentFilters.Any(x => x.displayName == df.displayName); }))
                        currentFilters = currentFilters.Add(f);
                    filters = currentFilters;
                    defs.user_setFilters(savableFilters);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Import error:\r\n" + e.Message, "Import Filters", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Writes every non-search filter under a "filters" root element; only the save itself is
    /// guarded, and cancelling the dialog writes nothing.
    /// </summary>
    void onExportFilters()
    {
        SaveFileDialog d = new SaveFileDialog();
        d.Title = "Export Filters";
        d.Filter = "Filter XML|*.xml";
        d.RestoreDirectory = true;
        if (d.ShowDialog() == true)
        {
            var nonSearchFilters = filters.Where(df => df.displayName != searchResultsFilterName);
            var xmlFilters = nonSearchFilters.Select(df => Filters.xml(df));
            var topLevel = new XElement("filters", xmlFilters);
            try { topLevel.Save(d.FileName); }
            catch (Exception e) { MessageBox.Show("Export error:\r\n" + e.Message, "Export Filters", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    /// <summary>
    /// Removes the active filter and puts Filters.defaultFilter back if the list becomes empty, so
    /// index 0 always exists. Deleting the only filter leaves [defaultFilter], which then becomes
    /// active and passes through the _dc handler.
    /// </summary>
    void onDeleteActiveFilter()
    {
        var currentFilters = filters;
        if (activeFilter != null && currentFilters.Contains(activeFilter))
            currentFilters = currentFilters.Remove(activeFilter);
        if (currentFilters.Count == 0)
            currentFilters = currentFilters.Add(Filters.defaultFilter);
        activeFilter = currentFilters[0];
        filters = currentFilters;
        defs.user_setFilters(savableFilters);
    }

    /// <summary>
    /// Adds back each default filter whose name is missing; filters the user already has are kept
    /// and none are overwritten.
    /// </summary>
    void onRestoreDefaultFilters()
    {
        var defaultFilters = Filters.filters();
        var currentFilters = filters;
        foreach (var df in defaultFilters)
        {
            if (!currentFilters.Any(x => x.displayName == df.displayName))
                currentFilters = currentFilters.Add(df);
        }
        filters = currentFilters;
        defs.user_setFilters(savableFilters);
    }

    private void onHelp(object sender, RoutedEventArgs e)
    {
        UserManual.openUserManual();
    }

    /// <summary>
    /// Builds the menu each time it opens, so the Filters submenu lists the current filters and
    /// each entry's closure activates its own filter.
    /// </summary>
    private void onSearchCmd(object sender, ExecutedRoutedEventArgs e)
    {
        var deleteItem = UI.menuItem("Delete Active Filter", onDeleteActiveFilter);
        if (activeFilter == null)
            deleteItem.IsEnabled = false;

        var submenu = UI.menuItem("Filters", filters.Select(f => UI.menuItem(f.displayName, () => { activeFilter = f; })).ToArray());        

        UI.showMenu(
        [
            UI.menuItem("Restore Default Filters", onRestoreDefaultFilters),
            deleteItem,
            UI.menuItem("Export Filters", onExportFilters),
            UI.menuItem("Import Filters", onImportFilters),
            UI.menuItem("Search", onFilterDlg),
            submenu
        ]);
    }

    /// <summary>
    /// User names for the search dialog are fetched first; if the fetch fails, the error is shown
    /// and the dialog does not open.
    /// </summary>
    async void onFilterDlg()
    {
        IEnumerable<GxPUser> users;
        try { users = await CFR.users(); }
        catch (Exception e) { MessageBox.Show(e.Message, "Search", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        var queryDlg = new SearchWindow(users.Select(u => u.name).ToArray());
        queryDlg.Owner = this.findParent<Window>();
        var ok = queryDlg.ShowDialog();
        if (ok == true)
        {
            var addNamed = queryDlg.saveFilter;
            var df = new Filter
            {
                displayName = queryDlg.displayName,
                query = queryDlg.queryFilter
            };
            if (addNamed)
            {
                var currentFilters = filters;
                var n = 1;
                // suffix holds the base name for deduplication: with "Open" and "Open 1" present,
                // the loop tries "Open 1" and then settles on "Open 2".
                var suffix = df.displayName;
                while (currentFilters.Any(x => x.displayName == df.displayName))
                    df.displayName = suffix + " " + n++;
                filters = currentFilters.Add(df);
            }
            else
            {
                // An unsaved search replaces a previous search-results entry at index 0, so that
                // entry stays first and appears only once.
                df.displayName = searchResultsFilterName;
                var currentFilters = filters;
                if (currentFilters.Count > 0 && currentFilters[0].displayName == searchResultsFilterName)
                    currentFilters = currentFilters.RemoveAt(0);
                currentFilters = currentFilters.Insert(0, df);
                filters = currentFilters;
            }
            // Setting this runs the _dc handler, which refreshes the project list before the
            // filters are saved.
            activeFilter = df;
            defs.user_setFilters(savableFilters);
        }
    }

    private void onRefreshCmd(object sender, ExecutedRoutedEventArgs e)
    {
        _projects.refreshList();
    }

    private void onUserMenu(object sender, RoutedEventArgs e)
    {
        // Access Log appears only with AccessLog permission; otherwise null takes its place in
        // the list.
        UI.showMenu(
        [
            UI.menuItem("Settings", () =>
            {
                // When the settings window reports back, its callback refreshes the projects
                // display's integrations.
                UI.showWindow<SettingsWindow>(new SettingsWindow(User, CFR) { Owner = this.findParent<Window>() },
                (w, _) =>
                {
                    _projects.refreshIntegrations();
                });
            }),
            User.hasPermission(GxPPermissions.AccessLog) ? UI.menuItem("Access Log", new[] { UI.menuItem("30 days", () => { downloadAccessLog("1"); }), UI.menuItem("6 months", () => { downloadAccessLog("6"); }), UI.menuItem("1 year", () => { downloadAccessLog("12"); }) }) : null,
            UI.menuItem("Sign Out", () => { SignOut?.Invoke(this, new EventArgs()); })
        ]);
    }

    /// <summary>
    /// period is a month count ("1", "6" or "12") handed to accessLog; a null or empty CSV skips
    /// the save dialog.
    /// </summary>
    async void downloadAccessLog(string period)
    {
        string csv;
        try { csv = await CFR.accessLog(period); }
        catch (Exception e) { MessageBox.Show(e.Message, "Access Log", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        if (csv?.Length > 0)
        {        
            var d = new SaveFileDialog();
            d.Title = "Save Access Log";
            d.Filter = "CSV Files|*.csv";
            d.OverwritePrompt = true;
            d.RestoreDirectory = true;

            // The slashes in the local short date are replaced because Windows does not allow them
            // in file names.
            d.FileName = "GxP-AccessLog-" + DateTime.Now.ToShortDateString().Replace("/", "-");
            if (d.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllText(d.FileName, csv);
                }
                catch (Exception e) { MessageBox.Show(e.Message); }
            }
        }
    }

    public event EventHandler SignOut;

    public GxPUser User { get; private set; }

    public ClientAPI CFR { get; private set; }

    /// <summary>
    /// Order matters: filters are loaded before the handler is attached, and the handler is
    /// attached before activeFilter is first set, so the first choice reaches _projects. The
    /// resource and DataContext are set before InitializeComponent so the XAML finds them when it
    /// loads.
    /// </summary>
    public VersionControl(ClientAPI cfr, GxPUser user, GxPUser emergencyAlternateUser1, GxPUser emergencyAlternateUser2)
    {
        CFR = cfr;
        User = user;

        defs = DefVC.user(user.name);

        // The callback clears activeFilter, which through the _dc handler clears the projects'
        // filter and refreshes the list.
        _projects = new ProjectsDisplay(CFR, User, emergencyAlternateUser1, emergencyAlternateUser2, () =>
        {
            activeFilter = null;
        });

        _dc["appver"] = vc.App.version();
        _dc["user"] = user;

        // Saved filters are used when present; otherwise the built-in set from Filters.filters()
        // is used.
        filters = (defs.user_filters() ?? Filters.filters()).ToImmutableList();


        _dc.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "activeFilter")
            {
                _projects.filter = activeFilter;
                _projects.refreshList();
                // Only a named filter is stored, so clearing the filter keeps the last saved name.
                if (activeFilter?.displayName != null)
                    defs.setActiveFilter(activeFilter.displayName);
            }
        };

        // If the remembered name matches no filter, FirstOrDefault returns null and no filter is
        // active.
        var active = defs.activeFilter() ?? Filters.defaultFilter.displayName;
        activeFilter = filters.FirstOrDefault(f => f.displayName == active);

        // Elements bound to visibleInIQTL are shown only when OEM.isMimera() is true.
        Resources.Add("visibleInIQTL", OEM.isMimera() ? Visibility.Visible : Visibility.Collapsed);
        DataContext = _dc;

        InitializeComponent();
        _content.Child = _projects;
    }
}
