/*
 * A WPF user control that lists project logs fetched through the version-control client API, keeps
 * the current selection across refreshes and runs actions against the selected project. The
 * properties keep their values under string keys in the dictionary _dc. The async refreshList
 * queries CFR with the expanded filter and hands the result to the synchronous overload, which
 * sorts the list and restores the selection. Viewing, project operations and integrations all work
 * on selectedItem, and viewing and project operations refresh the list when they finish. An
 * integration run builds IntegrationArgs from the project log and the matching check-in entry. It
 * then either shows the command line (dry run) or launches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;

using CALTADEX.f;
using CALTADEX.Kit;
using CALTADEX.GxP.VersionControl;
using CALTADEX.GxP.VersionControl.Comms;

// Purpose: Project List, Integration Analysis in Separate Process

namespace CALTADEX.GxP.VersionControl
{
    public partial class ProjectsDisplay : UserControl
    {
        /// <summary>
        /// Holds the values behind the properties under keys such as "user", "filter",
        /// "selectedItem", "items", "fetching" and "fetchError".
        /// </summary>
        private readonly TLDict _dc = new();
        /// <summary>
        /// Maps each project event to an async handler that takes the selected log;
        /// performProjectOperation indexes it directly, so an event with no entry throws and ends
        /// up in that method's error box.
        /// </summary>
        private readonly IDictionary<CFRProjectEvent, Func<CFRProjectLog, Task>> _actions;
        public CFRUser user { get { return (CFRUser)_dc["user"]; } private set { _dc["user"] = value; } }
        public CFRUser emergencyAlternateUser1 { get { return (CFRUser)_dc["emergencyAlternateUser1"]; } private set { _dc["emergencyAlternateUser1"] = value; } }
        public CFRUser emergencyAlternateUser2 { get { return (CFRUser)_dc["emergencyAlternateUser2"]; } private set { _dc["emergencyAlternateUser2"] = value; } }
        private bool qcEnabled { get; set; } = false;
        public Action<bool /* permanent */, Filter?> requestFilterChange { get; set; } = null;
        public VersionControl.Comms.ClientAPI CFR { get; private set; }

        public Filter? filter { get { return (Filter?)_dc["filter"]; } set { _dc["filter"] = value; } }

        /// <summary>
        /// Needs a non-null filter; the query is expanded with the current user's name before it is
        /// sent to the server.
        /// </summary>
        public CFRProjectQuery expandedFilter { get { return filter!.query.expand(user.name); } }

        public CFRProjectLog? selectedItem
        {
            get { return _dc.objectForKey<CFRProjectLog?>("selectedItem"); }
            set { _dc["selectedItem"] = value; }
        }
        /// <summary>
        /// "fetching" stays true while the server call runs. A failure only records its message
        /// under "fetchError" and leaves "items" as they were. Because the exception is caught,
        /// "fetching" is reset on both paths.
        /// </summary>
        async public Task refreshList()
        {
            _dc["fetching"] = true;
            try
            {
                refreshList(await CFR.projectLog(expandedFilter));
                _dc["fetchError"] = null;
            }
            catch (Exception ex)
            {
                _dc["fetchError"] = ex.Message;
            }
            _dc["fetching"] = false;
        }

        /// <summary>
        /// The selection is matched by project id, not by reference, so the freshly fetched log
        /// replaces the old object. For example, if P2 was selected and the new list still holds
        /// P2, the new P2 is selected; if it is gone, the selection becomes null. Items are ordered
        /// newest-created first, so if ids repeat, the newest one wins. The add link is enabled
        /// again on each refresh, based on the newProject permission.
        /// </summary>
        public void refreshList(IEnumerable<CFRProjectLog> projects)
        {
            // keep selected item on refresh
            string? selected = selectedItem?.project.id;
            var allItems = projects.OrderByDescending(p => p.project.createdTimestamp).ToArray();
            var selectedItems = allItems.Where(i => i.project.id == selected).ToArray();

            _dc["items"] = allItems;
            if (selectedItems.Length >= 1) selectedItem = selectedItems[0];
            else selectedItem = null;
            _addItemsLink.IsEnabled = user.hasPermission(CFRPermissions.newProject);
        }

        private static CFRProjectEvent[] CheckoutEvents = new CFRProjectEvent[] { CFRProjectEvent.checkout, CFRProjectEvent.viewProjectHistory };
        /// <summary>
        /// Log operations that count as a check-in when performIntegration looks for the entry
        /// matching the current checkout's payload.
        /// </summary>
        private static CFRProjectEvent[] CheckinEvents = new CFRProjectEvent[] { CFRProjectEvent.save, CFRProjectEvent.writeOffProjectQC };

        #region User Interactions

        /// <summary>
        /// The new-project window is owned by the enclosing window, and the list is refreshed
        /// through the callback passed with it.
        /// </summary>
        void onAddItem(object sender, RoutedEventArgs e)
        {
            ui.showWindow(new NewProjectWindow(user, CFR) { Owner = this.findParent<Window>() },
                          async (_, _) => { await refreshList(); });
        }

        /// <summary>
        /// User names are fetched first to fill the search window; if that fails, the error is
        /// shown and no window opens. An accepted dialog does not change the filter here: it is
        /// passed to requestFilterChange with the saveFilter flag as the permanent argument.
        /// </summary>
        async void onSearchCmd(object sender, ExecutedRoutedEventArgs e)
        {
            string[] allUsers;
            try { allUsers = (await CFR.users()).Select(u => u.name).ToArray(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Search", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            var win = new SearchWindow(allUsers) { Owner = this.findParent<Window>() };
            if (win.ShowDialog() == true)
                requestFilterChange?.Invoke(win.saveFilter, new Filter { displayName = win.displayName, query = win.queryFilter });
        }

        async void onRefreshCmd(object sender, ExecutedRoutedEventArgs e)
        {
            await refreshList();
        }

        /// <summary>
        /// Four states count as read-only; for them argsFor does not advance the commit revision.
        /// </summary>
        static bool isReadOnly(CFRProjectState s)
        {
            return (s == CFRProjectState.readOnly || s == CFRProjectState.committed
                    || s == CFRProjectState.archived || s == CFRProjectState.rejected);
        }
        /// <summary>
        /// Only the latest approve entry counts, and only if no reject or QC write-off entry is
        /// later. Approve at t=10 and reject at t=12 gives not approved; a further approve at t=15
        /// makes it approved with date 15. Equal timestamps count as not approved. commitRevision
        /// is revNo+1 for editable projects (3 becomes 4) and revNo for read-only ones.
        /// analysisUser falls back to the current user when there is no check-in.
        /// </summary>
        private IntegrationArgs argsFor(CFRProjectLog plog, DirectoryInfo folder, CFROperation checkin)
        {
            var history = plog.log;
            var approve = history.LastOrDefault(x => x.operation == CFRProjectEvent.approve);
            var approveless = history.LastOrDefault(x => x.operation == CFRProjectEvent.rejectProject || x.operation == CFRProjectEvent.writeOffProjectQC);
            bool approved = approve != null && (approveless == null || approveless.timestamp < approve.timestamp);
            var revNo = RevisionNumberCalculator.revisionNo(history, checkin);
            bool readOnly = isReadOnly(plog.project.state);
            return new IntegrationArgs
            {
                readOnly = readOnly,
                project = plog.project,
                approved = approved,
                approvalDate = approved ? approve!.timestamp : null,
                analysisDate = checkin?.timestamp,
                commitRevision = revNo + (readOnly ? 0 : 1),
                user = user.name,
                workingFolder = folder,
                analysisUser = checkin?.user ?? user.name,
                approveUser = approved ? approve!.user : "N/A",
            };
        }

        /// <summary>
        /// The sender's tag is a CFROperation whose payload is checked out for viewing history. The
        /// control is disabled during the checkout so no second action can start, and it is
        /// re-enabled in finally.
        /// </summary>
        void onView(object sender, RoutedEventArgs e)
        {
            ui.withTag<CFROperation>(sender, async op =>
            {
                IsEnabled = false;
                try
                {
                    await CFREventOperations.checkout_generic(CFR, user, selectedItem!, CFRProjectEvent.viewProjectHistory, true, op.payloadID);
                    await refreshList();
                } 
                catch (Exception ex) { MessageBox.Show($"Could not create a local copy\r\n\r\n{ex.Message}", "View Project", MessageBoxButton.OK, MessageBoxImage.Error); }
                finally { IsEnabled = true; }
            });
        }
        /// <summary>
        /// Shows the message stored by the last failed refresh.
        /// </summary>
        void onShowFetchError(object sender, RoutedEventArgs e) { MessageBox.Show(_dc["fetchError"] ?? "Unknwon Error", "Fetch Error", MessageBoxButton.OK, MessageBoxImage.Information); }

        /// <summary>
        /// The report is generated only after a file is chosen. A null result is skipped without a
        /// message, and only save errors are reported.
        /// </summary>
        async void onHistoryPDF(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Project History Report",
                Filter = "PDF Files|*.pdf|All Files|*.*",
                FileName = $"{selectedItem!.project.name}-history.pdf".sanitiseFilename(),
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            if (dlg.ShowDialog() == true)
            {
                var result = await OutputPDF.projectHistory(user.name, selectedItem);
                if (result != null)
                {
                    try { result.Save(dlg.FileName); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Project History Report", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Exports every item currently listed, not just the selected one. An empty list stops with
        /// a notice, and more than 50 items ask for confirmation first.
        /// </summary>
        async void onMultiHistoryPDF(object sender, RoutedEventArgs e)
        {
            var projects = (_dc["items"] as CFRProjectLog[]) ?? Array.Empty<CFRProjectLog>();

            if (projects.Length < 1)
            {
                MessageBox.Show("Nothing to export", "Export Project History", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (projects.Length > 50 && (MessageBox.Show("There are over 50 projects marked for export, this may take a while. Continue?",
                      "Combined Audit Report", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No))
            {
                return;
            }

            // The same summary is used as the default file name and passed into the combined
            // report.
            string filterSummary = VersionControl.Filters.contextualTitle(DateTime.Now, filter!);

            var dlg = new SaveFileDialog
            {
                Title = "Combined Audit Report",
                Filter = "PDF Files|*.pdf|All Files|*.*",
                FileName = $"{filterSummary}.pdf".sanitiseFilename(),
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            if (dlg.ShowDialog() == true)
            {
                var result = await OutputPDF.projectsHistory(user.name, projects, filterSummary);
                if (result != null)
                {
                    try { result.Save(dlg.FileName); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Combined Audit Report", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        // Functions have a tag of an Integration Function
        void performProjectIntegrationDry(object sender, RoutedEventArgs e) { performIntegration(((FrameworkElement)sender).Tag, true); }
        void performProjectIntegration(object sender, RoutedEventArgs e) { performIntegration(((FrameworkElement)sender).Tag, false); }
        /// <summary>
        /// Requires a checkout of the selected project by this user that has a local path. The log
        /// entry with the same payloadID and a check-in operation supplies the analysis date and
        /// user. The tag is either one function, run at once, or a group, shown as a popup menu of
        /// its functions.
        /// </summary>
        void performIntegration(object integrationFunc, bool dryRun)
        {
            var currentCheckout = CFREventOperations.currentCheckout(selectedItem!, user);
            var workingFolder = currentCheckout.localpath;
            if (workingFolder != null)
            {
                var checkin = selectedItem!.log.FirstOrDefault(x => x.payloadID == currentCheckout.payloadID
                                                            && CheckinEvents.Contains(x.operation));
                if (checkin == null)
                {
                    MessageBox.Show("Project history missing.", "GxP", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Rebuilds the arguments on each call, so a menu choice picks up the state of the
                // selected item when it is clicked.
                void run(IntegrationFunction f)
                {
                    if (dryRun) MessageBox.Show(Integrations.commandLine(f, argsFor(selectedItem!, new DirectoryInfo(workingFolder), checkin)));
                    else
                    {
                        try { Integrations.launch(f, argsFor(selectedItem!, new DirectoryInfo(workingFolder), checkin)); }
                        catch (Exception ex) { MessageBox.Show($"Analysis Failed ({ex.Message})", "Analyse", MessageBoxButton.OK, MessageBoxImage.Error); }
                    }
                }
                if (integrationFunc is IntegrationFunction f)
                {
                    run(f);
                }
                else if (integrationFunc is IntegrationFunctionGroup g)
                {
                    ui.showMenu(g.functions.Select(fn => ui.menuItem(fn.name, () => { run(fn); })));
                }
            }
            else
            {
                MessageBox.Show("Project working folder not found.", "GxP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The sender's tag value is the event to look up in _actions. The control stays disabled
        /// until the handler and the following refresh finish or fail.
        /// </summary>
        void performProjectOperation(object sender, RoutedEventArgs e)
        {
            ui.withTagValue<CFRProjectEvent>(sender, async ev =>
            {
                IsEnabled = false;
                try
                {
                    await _actions[ev](selectedItem!);
                    await refreshList();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "action failed", MessageBoxButton.OK, MessageBoxImage.Error); }
                finally { IsEnabled = true; }
            });
        }

        #endregion
    }
}
