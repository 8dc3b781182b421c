/*
 * Shows an icon for a project log entry. Setting the Log dependency property triggers onLogChange,
 * which maps the project's state to a DataTemplate resource and puts it in the _c content control.
 */
using System.Windows;
using System.Windows.Controls;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.Client
{
	public partial class StatusIcon : UserControl
	{
		public static DependencyProperty LogProperty = DependencyProperty.Register("Log", typeof(GxPProjectLog), typeof(StatusIcon), new FrameworkPropertyMetadata(onLogChange));
		public StatusIcon()
		{
			InitializeComponent();
		}

		public GxPProjectLog Log { get { return (GxPProjectLog)GetValue(LogProperty); } set { SetValue(LogProperty, value); } }

		static void onLogChange(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var sic = (StatusIcon)sender;
			var log = (GxPProjectLog)e.NewValue;
			// A null or non-DataTemplate result clears the template, so the control shows no icon.
			sic._c.ContentTemplate = sic.iconForOperation(log) as DataTemplate;
		}

		object iconForOperation(GxPProjectLog log)
		{
			// FindResource searches this control and its ancestors, and throws if a key is not
			// found.
			switch (log.project.state)
			{
				case GxPProjectState.Active: return FindResource("icon_add");
				case GxPProjectState.AwaitingQC: return FindResource("icon_qc");
				// These states share the checkout icon; Empty uses the same icon as
				// AwaitingQC.
				case GxPProjectState.CheckedOut:
				case GxPProjectState.EmptyCheckedOut:
				case GxPProjectState.QCCheckedOut:
					return FindResource("icon_checkout");
				case GxPProjectState.CheckedOutReadonly:
				case GxPProjectState.QCCheckedOutReadonly:
				case GxPProjectState.SignoffCheckedOutReadonly:
				case GxPProjectState.CompleteCheckedOut:
					return FindResource("icon_view");
				case GxPProjectState.Empty: return FindResource("icon_qc");
				case GxPProjectState.AwaitingSignoff: return FindResource("icon_approve");
				case GxPProjectState.Complete: return FindResource("icon_empty");
				// Unassigned and any state not listed show no icon.
				case GxPProjectState.Unassigned:
				default: return null;
			}
		}
	}
}
