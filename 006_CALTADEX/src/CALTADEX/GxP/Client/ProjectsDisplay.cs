/*
 * Lists GxP project audit logs in a WPF user control and lets the user run state-dependent project
 * operations, launch installed integrations against a working copy, and export history reports as
 * PDF. The bound state lives in a TLDict that serves as the DataContext. A PropertyChanged handler
 * on "selectedItem" recomputes the side panel whenever the selection changes. refreshList either
 * runs the active filter or builds a default view from several queries, then reselects the
 * previous project by id. Operations and integration launches refresh the list when they finish.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CALTADEX;
using CALTADEX.CFR;
using CALTADEX.GxP.Client;
using CALTADEX.GxP.Client.Comms;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.Server;
using CALTADEX.Kit;
using CALTADEX.UIKit;
using static CALTADEX.f.ui;
using static CALTADEX.f.FS;
using static App.Helpers.Combinators;
using Integration = CALTADEX.CFR.Integration;

namespace CALTADEX.GxP.Client
{
	public partial class ProjectsDisplay : UserControl
	{
		/// <summary>
		/// Backing store for the bound values ("items", "fetching", "fetchError", "operations",
		/// "availableIntegrations" and the user properties); its change notifications drive the
		/// XAML bindings.
		/// </summary>
		readonly TLDict _dc;
		/// <summary>
		/// Maps each project event to an async handler that receives the selected project log;
		/// built once in the constructor.
		/// </summary>
		readonly IDictionary<GxPProjectEvent, Func<GxPProjectLog, Task>> _actions;

		Action clearFilter;

		public ProjectsDisplay(ClientAPI cfr, GxPUser user, GxPUser emergencyAlternateUser1, GxPUser emergencyAlternateUser2, Action clearFilter)
		{
			// Must be created first, because the user property setters below write into it.
			DataContext = _dc = new TLDict();
			CFR = cfr;
			this.user = user;
			this.emergencyAlternateUser1 = emergencyAlternateUser1;
			this.emergencyAlternateUser2 = emergencyAlternateUser2;
			this.clearFilter = clearFilter;
			// The dialogs of the operations are owned by the main window, which holds this control.
			_actions = GxPEventOperations.make(Application.Current.MainWindow, cfr, user, emergencyAlternateUser1, emergencyAlternateUser2);
			// Snapshot taken once: only integrations whose executable file exists at construction
			// time.
			integrations = installedIntegrations();
			// The side panel offers the operations of the selected project's state, and the
			// integrations available in that state, grouped by collection.
			_dc.PropertyChanged += (_, e) =>
			{
				// Only selection changes matter; every other key written to _dc also raises this
				// event.
				if (e.PropertyName != "selectedItem") return;
				// A null selection clears both lists, which empties the side panel.
				_dc["operations"] = selectedItem == null ? null : GxPProjectTransition.possibleEventsForProjectState(selectedItem.project.state).Distinct().ToArray();
				_dc["availableIntegrations"] = selectedItem == null ? null : integrations.Where(i => IntegrationAvailability.IsAvailable(i, selectedItem))
					.GroupBy(i => i.Collection).Select(g => new IntegrationGroup(g, DefVC.user(this.user.name))).ToArray();
			};
			// Runs after the handler is attached, so selections made by the XAML bindings already
			// update the panel.
			InitializeComponent();
		}

		public GxPUser user { get => _dc["user"]; private set { _dc["user"] = value; } }
		public GxPUser emergencyAlternateUser1 { get => _dc["emergencyAlternateUser1"]; private set => _dc["emergencyAlternateUser1"] = value; }
		public GxPUser emergencyAlternateUser2 { get => _dc["emergencyAlternateUser2"]; private set => _dc["emergencyAlternateUser2"] = value; }

		bool qcEnabled { get; set; }

		public ClientAPI CFR { get; private set; }

		Integration[] integrations;
		static Integration[] installedIntegrations() => IntegrationCollection.Integrations
			.Where(i => File.Exists(IntegrationExecutable.ExecutablePath(i))).ToArray();

		/// <summary>
		/// Clearing the selection empties the operations and integration lists; they are rebuilt
		/// from the snapshot on the next selection.
		/// </summary>
		public void refreshIntegrations()
			=> selectedItem = null;

		public Filter filter { get => _dc["filter"]; set { _dc["filter"] = value; } }
		/// <summary>
		/// Null when no filter is set, which makes refreshList build the default view instead.
		/// </summary>
		public GxPProjectQuery expandedFilter => filter?.query.expand(user.name);

		/// <summary>
		/// Writing here raises PropertyChanged for "selectedItem", which triggers the side-panel
		/// handler.
		/// </summary>
		public GxPProjectLog selectedItem { get => _dc.objectForKey<GxPProjectLog>("selectedItem"); set => _dc["selectedItem"] = value; }

		/// <summary>
		/// Any project state outside this list is treated as read-only when integrations are
		/// launched.
		/// </summary>
		static readonly GxPProjectState[] mutableStates = new[] { GxPProjectState.CheckedOut, GxPProjectState.QCCheckedOut, GxPProjectState.EmptyCheckedOut };

		/// <summary>
		/// Any of these events after a Signoff withdraws that approval.
		/// </summary>
		static readonly GxPProjectEvent[] signoffInvalidatingEvents = new[] { GxPProjectEvent.Reject, GxPProjectEvent.Reopen, GxPProjectEvent.QCFail, GxPProjectEvent.Checkin };
		static GxPProjectEvent[] CheckinEvents = new[]
		{
			 GxPProjectEvent.Checkin, GxPProjectEvent.Create
		};

		/// <summary>
		/// Most recent integration process per project id, checked before a checkin.
		/// </summary>
		Dictionary<string, Process> lastIntegrationLaunch = new();

		/// <summary>
		/// async void, so failures cannot propagate; any exception becomes "fetchError", and
		/// "fetching" is reset after either outcome.
		/// </summary>
		public async void refreshList()
		{
			_dc["fetching"] = true;
			try
			{
				IEnumerable<GxPProjectLog> list;
				if (expandedFilter != null)
				{
					list = await CFR.projectLog(expandedFilter);
					refreshList(list);
				}
				else
				{
					// Open projects the user has worked on, most recent activity first; log.Last()
					// throws on an empty log, and that error lands in fetchError.
					var ownOpen = (await CFR.projectLog(new GxPProjectQuery()
					{
						operationUser = user.name,
						excludeProjectStates = new GxPProjectState[] { GxPProjectState.Complete },
					}))
						.OrderByDescending(x => x.log.Last().timestamp)
						.ToArray();
					// Only users with Approve see this section, and projects already in ownOpen
					// are dropped so each appears once.
					var awaitingSignoff = user.hasPermission(GxPPermissions.Approve)
						? (await CFR.projectLog(new GxPProjectQuery()
						{
							projectStates = new GxPProjectState[] { GxPProjectState.AwaitingSignoff },
						}))
						.Where(x => !ownOpen.Any(y => y.project.id == x.project.id))
						.OrderByDescending(x => x.log.Last().timestamp)
						.ToArray()
						: Array.Empty<GxPProjectLog>();
					var awaitingQC = user.hasPermission(GxPPermissions.QC)
						? (await CFR.projectLog(new GxPProjectQuery()
						{
							projectStates = new GxPProjectState[] { GxPProjectState.AwaitingQC },
						}))
						.Where(x => !ownOpen.Any(y => y.project.id == x.project.id))
						.OrderByDescending(x => x.log.Last().timestamp)
						.ToArray()
						: Array.Empty<GxPProjectLog>();
					// Completed projects the user touched, modified within the last 30 days of
					// local time.
					var recentlyComplete = (await CFR.projectLog(new GxPProjectQuery()
					{
						operationUser = user.name,
						projectStates = new GxPProjectState[] { GxPProjectState.Complete },
						modifiedAfter = DateTime.Now.Subtract(TimeSpan.FromDays(30)),
					}))
						.OrderByDescending(x => x.log.Last().timestamp)
						.ToArray();
					// Concat keeps the section order: own open, awaiting signoff, awaiting QC,
					// recently complete.
					refreshList(ownOpen.Concat(awaitingSignoff).Concat(awaitingQC).Concat(recentlyComplete));
				}
				_dc["fetchError"] = null;
			}
			catch (Exception ex)
			{
				_dc["fetchError"] = ex.Message;
			}
			_dc["fetching"] = false;
		}

		/// <summary>
		/// Fetched logs are new objects, so the selection is matched by project id. Reassigning it
		/// refires the handler, so operations reflect any state change. If an id occurs twice, the
		/// first match wins.
		/// </summary>
		public void refreshList(IEnumerable<GxPProjectLog> projects)
		{
			var selected = selectedItem?.project.id;
			var items = projects.ToArray();
			var matches = items.Where(i => i.project.id == selected).ToArray();

			_dc["items"] = items;
			if (matches.Length < 1)
				selectedItem = null;
			else
				selectedItem = matches[0];
			// Re-evaluated on every refresh from the user's AddProject permission.
			_addItemsLink.IsEnabled = user.hasPermission(GxPPermissions.AddProject);
		}

		/// <summary>
		/// The callback passed to showWindow reloads the list.
		/// </summary>
		private void onAddItem(object sender, RoutedEventArgs e)
			=> showWindow(new NewProjectWindow(user, CFR) { Owner = findParent<Window>(this) }, (_, _) => refreshList());

		static bool isReadOnly(GxPProjectState s)
			=> !mutableStates.Contains(s);

		static bool cancelsSignoff(GxPProjectEvent e) => signoffInvalidatingEvents.Contains(e);

		IntegrationArgs argsFor(GxPProjectLog plog, GxPCheckouts.GxPCheckout checkout)
		{
			var log = plog.log;
			// Most recent Signoff in the log, or null if the project was never signed off.
			var pass = log.LastOrDefault(x => x.operation == GxPProjectEvent.Signoff);
			var invalidated = log.LastOrDefault(x => cancelsSignoff(x.operation));
			// Approval counts only if the latest Signoff is strictly later than the latest
			// reject, reopen, QC fail or checkin; an equal timestamp leaves the project unapproved.
			var approved = pass != null && (invalidated == null || invalidated.timestamp < pass.timestamp);
			// commitRevision below is this value for read-only states and one more for mutable
			// ones; for example, rev 3 while CheckedOut gives 4.
			var rev = RevisionNumberCalculator.revisionNo(log, checkout.associatedCheckin);
			var readonlyState = isReadOnly(plog.project.state);
			return new IntegrationArgs()
			{
				readOnly = readonlyState,
				project = plog.project,
				approved = approved,
				approvalDate = approved ? pass.timestamp : (DateTime?)null,
				analysisDate = checkout.associatedCheckin.timestamp,
				commitRevision = rev + (readonlyState ? 0 : 1),
				user = user.name,
				workingFolder = new(checkout.checkout.localpath),
				analysisUser = checkout.associatedCheckin.user,
				approveUser = approved ? pass.user : "N/A"
			};
		}

		/// <summary>
		/// The button's Tag carries the operation whose payload is copied locally as a read-only
		/// checkout.
		/// </summary>
		private void onView(object sender, RoutedEventArgs e)
			=> withTag<GxPOperation>(sender, async op =>
			{
				// The whole control is disabled during the copy so no other operation can start.
				IsEnabled = false;
				try
				{
					await GxPEventOperations.checkout_generic(CFR, user, selectedItem, GxPProjectEvent.CheckoutReadonly, true, payloadID: op.payloadID);
					refreshList();
				}
				catch (Exception ex)
				{
					MessageBox.Show($"Could not create a local copy\r\n\r\n{ex.Message}", "View Project", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				finally
				{ IsEnabled = true; }
			});

		/// <summary>
		/// Shows the message stored by refreshList when the last fetch failed.
		/// </summary>
		private void onShowFetchError(object sender, RoutedEventArgs e)
			=> MessageBox.Show(_dc["fetchError"] ?? "Unknwon Error", "Fetch Error", MessageBoxButton.OK, MessageBoxImage.Information);

		/// <summary>
		/// Needs a selected project, whose name seeds the file name; if the generator returns null,
		/// nothing is saved and nothing is reported.
		/// </summary>
		private async void onHistoryPDF(object sender, RoutedEventArgs e)
		{
			var dlg = new SaveFileDialog()
			{
				Title = "Project History Report",
				Filter = "PDF Files|*.pdf|All Files|*.*",
				FileName = sanitiseFilename($"{selectedItem.project.name}-history.pdf"),
				RestoreDirectory = true,
				OverwritePrompt = true,
			};
			if (dlg.ShowDialog().GetValueOrDefault())
			{
				var doc = await OutputPDF.projectHistory(user.name, selectedItem);
				if (doc != null)
				{
					try
					{
						doc.Save(dlg.FileName);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message, "Project History Report", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
		}



		/// <summary>
		/// Exports the currently listed items, not only the selected one; more than 50 items need
		/// confirmation first.
		/// </summary>
		private async void onMultiHistoryPDF(object sender, RoutedEventArgs e)
		{
			var items = _dc["items"] as GxPProjectLog[] ?? Array.Empty<GxPProjectLog>();
			if (items.Length < 1)
			{
				MessageBox.Show("Nothing to export", "Export Project History", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			if (items.Length > 50 && MessageBox.Show("There are over 50 projects marked for export, this may take a while. Continue?", "Combined Audit Report", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
				return;

			// The same title names the file and is passed into the report.
			var description = Filters.contextualTitle(DateTime.Now, filter);

			var dlg = new SaveFileDialog()
			{
				Title = "Combined Audit Report",
				Filter = "PDF Files|*.pdf|All Files|*.*",
				FileName = sanitiseFilename($"{description}.pdf"),
				RestoreDirectory = true,
				OverwritePrompt = true,
			};
			if (dlg.ShowDialog().GetValueOrDefault())
			{
				var doc = await OutputPDF.projectsHistory(user.name, items, description);
				if (doc != null)
				{
					try
					{
						doc.Save(dlg.FileName);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message, "Combined Audit Report", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
		}


		private void performProjectIntegration(object sender, RoutedEventArgs e)
		{
			// Integration buttons carry their Integration in Tag; any other sender is ignored.
			if (sender is FrameworkElement f && f.Tag is Integration i)
			{
				performIntegration(i);
			}
		}

		/// <summary>
		/// Downloads the payload of the most recent checkin and wraps it in a locally built
		/// CheckoutReadonly operation; the returned cleanup deletes that folder.
		/// </summary>
		async Task<ClientCheckout> transientCheckout(GxPProjectLog log, GxPUser user)
		{
			var checkin = GxPEventOperations.mostRecentCheckin(log.log);
			var dir = await GxPEventOperations.getLocalCopy(CFR, log, user.name, checkin.payloadID, true);
			var evcheckout = new GxPCheckouts.GxPCheckout(
				new GxPOperation(GxPProjectEvent.CheckoutReadonly, user.name, DateTime.Now, checkin.payloadID, log.project.id, "", Environment.MachineName, Environment.UserName, dir.FullName, ""),
				checkin);
			return new(evcheckout, () => GxPEventOperations.deleteDir(dir.FullName));
		}

		record ClientCheckout(GxPCheckouts.GxPCheckout checkout, Action cleanup);

		/// <summary>
		/// A project already checked out is launched in its existing folder without waiting.
		/// Otherwise a transient read-only copy is made, the process is awaited, and the copy is
		/// then deleted.
		/// </summary>
		async void performIntegration(Integration integration)
		{
			ClientCheckout checkout;
			if (GxPEventOperations.isCheckedOut(selectedItem))
			{
				var currentCheckout = GxPCheckouts.currentCheckout(selectedItem, user);
				await launch(currentCheckout);
			}
			else
			{
				try
				{
					checkout = await transientCheckout(selectedItem, user);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Get Local Copy", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				try
				{
					if (await launch(checkout.checkout) is Process p) await p.WaitForExitAsync();
				}
				finally
				{
					// Runs even when the launch fails or returns no process, so the temporary
					// folder is always removed.
					checkout.cleanup();
				}
			}
			// In the transient case this runs only after the integration process exits.
			refreshList();

			async Task<Process> launch(GxPCheckouts.GxPCheckout currentCheckout)
			{
				try
				{
					// A checkout without a local path launches nothing and returns null.
					if (currentCheckout.checkout.localpath is string localpath)
					{
						var launch = new IntegrationLaunchInfo(integration, argsFor(selectedItem, currentCheckout));
						// The launch is recorded before the process starts; if recording throws,
						// nothing is started.
						await CFR.recordIntegration(launch, user, selectedItem.project.id, currentCheckout.associatedCheckin.payloadID, currentCheckout.checkout.operation == GxPProjectEvent.CheckoutReadonly, localpath: localpath);
						// Remembered so a later checkin can warn while this process is still
						// running.
						return lastIntegrationLaunch[selectedItem.project.id] = launch.launch();
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Integration Action", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				return null;
			}
		}

		/// <summary>
		/// The button's Tag holds the project event to run through _actions.
		/// </summary>
		void performProjectOperation(object sender, RoutedEventArgs e) => withTagValue<GxPProjectEvent>(sender, async ev =>
		{
			IsEnabled = false;
			try
			{
				// Guards against checking in while a launched integration may still hold files in
				// the working folder.
				if (ev == GxPProjectEvent.Checkin && lastIntegrationLaunch.ContainsKey(selectedItem.project.id) && !lastIntegrationLaunch[selectedItem.project.id].HasExited)
				{
					if (MessageBox.Show("Working Folder may still be in use. Please verify all apps using the working folder are closed.\r\nAttempt checkin anyway?", "Confirm Checkin", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
					{
						// Forgetting the process means the warning is not shown again for this
						// project.
						lastIntegrationLaunch.Remove(selectedItem.project.id);
					}
					else return;
				}
				// An event missing from _actions throws here and is reported by the catch below.
				await _actions[ev].Invoke(selectedItem);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "action failed", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				IsEnabled = true;
				// Runs even when the user declines the checkin, because the early return still
				// passes through finally.
				refreshList();
			}
		});

		private void onShowExtendedNotes(object sender, RoutedEventArgs e)
			=> MessageBox.Show(tag<GxPOperation>(sender).extendedNotes, "Extended Notes");

		private void onClearFilter(object sender, RoutedEventArgs e)
			=> clearFilter.Invoke();
	}
}
