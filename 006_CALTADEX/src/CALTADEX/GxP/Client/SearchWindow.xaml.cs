/*
 * Builds a GxPProjectQuery in a modal dialog from criteria that each have a "use" checkbox
 * deciding whether they enter the query. The text, date and state handlers tick or untick those
 * checkboxes as input appears or disappears. Dates work either as an absolute before/after range
 * or as a relative number of days, and only the active mode reaches the query; the unused bounds
 * fall back to MinValue, MaxValue or TimeSpan.MaxValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CALTADEX;
using CALTADEX.GxP.Lib;
using CALTADEX.GxP.Client.Comms;

namespace CALTADEX.GxP.Client
{
	public partial class SearchWindow : Window
	{
		string[] _users;
		/// <summary>
		/// One entry per offered state; its selected flag is read by queryFilter and
		/// onMaybeDisableStateCheck.
		/// </summary>
		SelectableProjectState[] _states;

		private class SelectableProjectState
		{
			public GxPProjectState state { get; set; }
			public bool selected { get; set; }
		}

		/// <summary>
		/// Typed as object[] because the element type is private; array covariance lets the same
		/// array pass through unchanged.
		/// </summary>
		public object[] states => _states;
		public SearchWindow(string[] usernames)
		{
			_users = usernames;
			// Every workflow state except Unassigned is offered as a checkbox, all unchecked at
			// first.
			_states = GxPProjectState.GetValues(typeof(GxPProjectState)).Cast<GxPProjectState>().Where(s=>s!=GxPProjectState.Unassigned).Select(s => new SelectableProjectState { selected = false, state = s }).ToArray();

			InitializeComponent();

			// Focus the text box
			this.Loaded += (_, _)=>
				{
					_proj.Focus();
					showAppropriateDateUI();
					_dateIsAbsolute.Checked += onDateAbsoluteCheck;
					_dateIsAbsolute.Unchecked += onDateAbsoluteCheck;
					_timespanValue.TextChanged += onAutoUpdateUseDateCheck;
				};
		}

		bool useDateClause => _useDateClause.IsChecked ?? false;
		bool dateIsAbsolute => _dateIsAbsolute.IsChecked ?? false;
		DateTime modifiedAfter => !(useDateClause && dateIsAbsolute) ? DateTime.MinValue : _modifiedAfter.SelectedDate ?? DateTime.MinValue;
		DateTime modifiedBefore => !(useDateClause && dateIsAbsolute) ? DateTime.MaxValue : _modifiedBefore.SelectedDate ?? DateTime.MaxValue;
		/// <summary>
		/// Counts only in relative mode with the date clause on: text "30" gives 30 days, while
		/// non-numeric text gives TimeSpan.MaxValue.
		/// </summary>
		public TimeSpan modificationPeriod => !(useDateClause && !dateIsAbsolute) ? TimeSpan.MaxValue : Int32.TryParse(_timespanValue.Text, out var n) ? TimeSpan.FromDays(n) : TimeSpan.MaxValue;

		/// <summary>
		/// Built anew on each read. States pass only when _useOp is ticked, otherwise an empty
		/// array. A ticked user box with empty text still yields null.
		/// </summary>
		public GxPProjectQuery queryFilter => new GxPProjectQuery
		{
			modifiedAfter = modifiedAfter,
			modifiedBefore = modifiedBefore,
			modificationPeriod = modificationPeriod,
			projectStates = _useOp.IsChecked == true 
							? _states.Where(s => s.selected == true).Select(s => s.state).ToArray()
							: new GxPProjectState[] {},
			operationUser = _useUser.IsChecked == true ? _usr.Text.Length < 1 ? null : _usr.Text : null,
			projectName = _useName.IsChecked == true ? _proj.Text : null
		};

		public string displayName => _name.Text;
		public bool saveFilter => _save.IsChecked ?? true;

		void onOK(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		void onSelUser(object sender, RoutedEventArgs e)
		{
			// The menu lists the signed-in user, then "[any]", which clears and unticks the user
			// clause, then each name passed to the constructor.
			f.ui.showMenu
			(	new MenuItem[]
				{	f.ui.menuItem(GxPProjectQuery.signedInUser, () => { _usr.Text = GxPProjectQuery.signedInUser; _useUser.IsChecked = true; })
					,
					f.ui.menuItem("[any]", () => { _usr.Text = ""; _useUser.IsChecked = false; })
				}
				.Concat(_users.Select(n => f.ui.menuItem(n, () => { _usr.Text = n; _useUser.IsChecked = true; })))
			);
		}

		void onNameTextChange(object sender, TextChangedEventArgs e)
		{
			// Whitespace-only text leaves the clause off, though a box ticked by hand still passes
			// the raw text.
			_useName.IsChecked = _proj.Text.Trim().Length > 0;
		}

		void onSaveTextChange(object sender, TextChangedEventArgs e)
		{
			_save.IsChecked = _name.Text.Length > 0;
		}

		void onSaveChecked(object sender, RoutedEventArgs e)
		{
			if (_name.Text.Length < 1)
			{
				_name.Text = "Custom Filter";
				e.Handled = true;
			}
		}

		void onModifiedBefore(object sender, SelectionChangedEventArgs e)
		{
			onAutoUpdateUseDateCheck(sender, e);
		}

		void onModifiedAfter(object sender, SelectionChangedEventArgs e)
		{
			onAutoUpdateUseDateCheck(sender, e);
		}

		void onUserNameChange(object sender, TextChangedEventArgs e)
		{
			_useUser.IsChecked = _usr.Text?.Length > 0;
		}

		void showAppropriateDateUI()
		{
			_dateRangeUI.Visibility = _dateIsAbsolute.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
			_dateRelativeUI.Visibility = _dateIsAbsolute.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
		}

		void onDateAbsoluteCheck(object sender, RoutedEventArgs e)
		{
			showAppropriateDateUI();
			onAutoUpdateUseDateCheck(sender, e);
		}

		void onAutoUpdateUseDateCheck(object sender, RoutedEventArgs e)
		{
			// Absolute mode ticks the clause when either date is picked. Relative mode ticks it
			// only when the text parses as an integer, so "7" ticks it and "" or "abc" unticks it.
			if (_dateIsAbsolute.IsChecked == true)
			{
				_useDateClause.IsChecked = _modifiedAfter.SelectedDate != null || _modifiedBefore.SelectedDate != null;
			}
			else
			{
				_useDateClause.IsChecked = Int32.TryParse(_timespanValue.Text, out var n);
			}
		}

		void onEnableStateCheck(object sender, RoutedEventArgs e)
		{
			_useOp.IsChecked = true;
		}

		void onMaybeDisableStateCheck(object sender, RoutedEventArgs e)
		{
			// Unticks the state clause once no state remains selected.
			_useOp.IsChecked = _states.Any(s => s.selected);
		}
	}
}
