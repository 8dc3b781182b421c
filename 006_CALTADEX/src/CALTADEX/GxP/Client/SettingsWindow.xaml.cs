/*
 * Edits a user's working folder through a Store whose STATE record is the dialog's DataContext,
 * replaced on each dispatch. Edits change only the store; apply writes them to the user's defaults
 * and makes the current state the new baseline. Closing with a state that differs from that
 * baseline asks whether to apply. A project-log query runs in the background and reveals a warning
 * if this user has checkouts on this machine.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.StateKit;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.Client.Comms;

namespace CALTADEX.GxP.Client
{
	public partial class SettingsWindow : Window
	{
		readonly UserDefs userDefs;
		Store<STATE, object> store;

		record STATE(GxPUser user, string workingFolder)
		{
			public record SetWorkingFolder(string workingFolder);
        }

		STATE initialState;

		public SettingsWindow(GxPUser user, ClientAPI cfr)
		{
			userDefs = DefVC.user(user.name);
			initialState = new STATE(user, userDefs.workingFolder.FullName);
			store = new Store<STATE, object>(initialState, reducer, (s) => DataContext = s);

			DataContext = initialState;
			InitializeComponent();
			_wfErr.Visibility = Visibility.Collapsed;
			lookForCheckouts(user, cfr);
		}

		static STATE reducer(STATE s, object action)
		{
			switch (action)
			{
				case STATE.SetWorkingFolder a: return s with { workingFolder = a.workingFolder };
				default: return s;
			}
		}

        async void lookForCheckouts(GxPUser user, ClientAPI cfr)
        {
			// Asks for projects in checked-out states by this user on this machine; the warning
			// stays collapsed until the answer arrives.
			var anyCheckouts = (await cfr.projectLog(new GxPProjectQuery { projectStates = GxPProject.checkedOutStates, 
																			operationUser = user.name,
																			machine = Environment.MachineName }))
								.Any();
			_wfErr.Visibility = anyCheckouts ? Visibility.Visible : Visibility.Collapsed;
		}

		void onClosing(object sender, CancelEventArgs e)
		{
			// Records compare by value, so typing the original path back counts as unchanged and
			// skips the prompt.
			if (store.State != initialState)   // "When is an apple not an apple?"
			{
				switch (MessageBox.Show("Apply changes?", "Settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
				{
					// A false result or a thrown error keeps the window open; answering No closes
					// it without applying.
					case MessageBoxResult.Yes: try { if (!apply()) { e.Cancel = true; } } catch { e.Cancel = true; }
												break;

					case MessageBoxResult.Cancel: e.Cancel = true; 
													break;
				}
			}
		}

		bool apply()
		{
			var state = store.State;

			var wf = state.workingFolder;
			if (!Directory.Exists(wf))
			{
				var answer = MessageBox.Show("Working folder does not exist. Create now?", "Settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
				// Answering No still saves the path even though the folder does not exist.
				if (answer == MessageBoxResult.Yes)
				{
					try { Directory.CreateDirectory(wf); }
					catch
					{
						MessageBox.Show("Failed to create folder.", "Settings", MessageBoxButton.OK, MessageBoxImage.Question);
						// Rethrown so that onClosing and onApply both treat the failure as not
						// applied.
						throw;
					}
				}
				else if (answer == MessageBoxResult.Cancel) return false;
			}
			userDefs.workingFolder = new DirectoryInfo(wf);
			// Resetting the baseline means the close that DialogResult triggers in onApply does
			// not prompt again.
			initialState = state;
			return true;
		}

		void onApply(object sender, RoutedEventArgs e)
		{
			try { if (apply()) DialogResult = true; }
			catch { }
		}

		void onBrowseWorkingFolder(object sender, RoutedEventArgs e)
		{
			using var dlg = new System.Windows.Forms.FolderBrowserDialog();
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				store.Dispatch(new STATE.SetWorkingFolder(dlg.SelectedPath));
			}
		}

		void onCommitWorkingFolder(object sender,RoutedEventArgs e)
        {
			var t = sender as TextBox;
			store.Dispatch(new STATE.SetWorkingFolder(t.Text));
		}

		void onCancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
    }
}
