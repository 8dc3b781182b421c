using System.Windows;
using System.Windows.Controls;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client
{
	public partial class StatusIcon : UserControl
	{
		public static DependencyProperty LogProperty = DependencyProperty.Register("Log", typeof(GxPProjectLog), typeof(StatusIcon), new FrameworkPropertyMetadata(onOpChange));
		public StatusIcon()
		{
			InitializeComponent();
		}

		public GxPProjectLog Log { get { return (GxPProjectLog)GetValue(LogProperty); } set { SetValue(LogProperty, value); } }

		/// <summary>
		/// Picks the icon template again whenever Log changes.
		/// </summary>
		static void onOpChange(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var sic = (StatusIcon)sender;
			var np = (GxPProjectLog)e.NewValue;
			// A null resource leaves the content without a template, so no icon is shown.
			var iconTemplate = sic.iconForOperation(np) as DataTemplate;
			sic._c.ContentTemplate = iconTemplate;
		}

		object iconForOperation(GxPProjectLog log)
		{
			// Reading the state needs a non-null log with a project, so setting Log to null throws
			// here.
			switch (log.project.state)
			{
				case GxPProjectState.Added: return FindResource("icon_add");
				case GxPProjectState.Submitted: return FindResource("icon_qc");
				// These states share the checkout icon; RejectedToAddDoc uses the same icon as
				// Submitted.
				case GxPProjectState.CheckedOutE:
				case GxPProjectState.CheckedOutP:
				case GxPProjectState.RejectedRedo:
					return FindResource("icon_checkout");
				case GxPProjectState.CheckedInE:
				case GxPProjectState.Approved:
				case GxPProjectState.Accepted:
				case GxPProjectState.AcceptedNC:
					return FindResource("icon_view");
				case GxPProjectState.RejectedToAddDoc: return FindResource("icon_qc");
				case GxPProjectState.Reviewed: return FindResource("icon_approve");
				case GxPProjectState.RejectedNC: return FindResource("icon_empty");
				// Removed and any state not listed show no icon.
				case GxPProjectState.Removed:
				default: return null;
			}
		}
	}
}
