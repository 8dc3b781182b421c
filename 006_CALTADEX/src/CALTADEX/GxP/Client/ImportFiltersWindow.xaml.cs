/*
 * Lets the user pick filters to import: the constructor wraps each filter with its initial state
 * as a TLDict row, and the OK and Cancel handlers set DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CALTADEX.Kit;

namespace CALTADEX.GxP.Client
{
	/// <summary>
	/// Interaction logic for ImportFiltersWindow.xaml
	/// </summary>
	public partial class ImportFiltersWindow : Window
	{
		public ImportFiltersWindow(IEnumerable<Filter> available, Func<Filter, bool> initialState) : base()
		{
			this.DataContext = available.Select(f => new TLDict(new ImportableFilter<Filter, bool, bool>(f, initialState(f), initialState(f)))).ToArray();

			InitializeComponent();
		}

		void onOK(object sender, RoutedEventArgs e) { this.DialogResult = true; }

		void onCancel(object sender, RoutedEventArgs e) { this.DialogResult = false; }

		/// <summary>
		/// Rows whose "selected" value is absent count as unselected, because GetValueOrDefault on
		/// a nullable bool yields false.
		/// </summary>
		public IEnumerable<Filter> selectedFilters { get => ((IEnumerable<TLDict>)this.DataContext).Where(x => x.valueForKey<bool>("selected").GetValueOrDefault()).Select(x => x.objectForKey<Filter>("filter")); }
	}
}
