/*
 * Shows an icon for the project state of the log bound to Log. Each change of that property runs a
 * static callback, which maps the new log's project state to a resource key, looks the resource up
 * and sets it as the content template of the inner _c element.
 */
using System.Windows;
using System.Windows.Controls;

namespace CALTADEX.GxP.VersionControl {
    /// <summary>
    /// Interaction logic for StatusIcon.xaml
    /// </summary>
    public partial class StatusIcon : UserControl {
        /// <summary>
        /// The callback runs whenever Log gets a different value, including when it is set to null.
        /// </summary>
        public static DependencyProperty LogProperty = DependencyProperty.Register("Log", typeof(CFRProjectLog), typeof(StatusIcon), new FrameworkPropertyMetadata(new PropertyChangedCallback(onOpChange)));
        public CFRProjectLog Log { get { return (CFRProjectLog)GetValue(LogProperty); } set { SetValue(LogProperty, value); } }

        public StatusIcon() {
            InitializeComponent();
        }

        static void onOpChange(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            var c = (StatusIcon)sender;
            // A null log still reaches the lookup, which returns null and so clears the template.
            var log = (e.NewValue as CFRProjectLog);
            // If the found resource is not a DataTemplate, this cast gives null and the icon is
            // cleared.
            var icon = c.iconForOperation(log) as DataTemplate;
            c._c.ContentTemplate = icon;
        }

        object? iconForOperation(CFRProjectLog log) {
            // With a null log, the state is null and falls to the default case.
            switch (log?.project.state) {
                case CFRProjectState.project_active_authoring:
                    return FindResource("icon_add");
                case CFRProjectState.project_closed_in_qc:
                    return FindResource("icon_qc");
                case CFRProjectState.project_active_arch_draft:
                case CFRProjectState.project_active_script_draft:
                case CFRProjectState.project_active_vtm_draft:
                    return FindResource("icon_checkout");
                case CFRProjectState.project_closed_general:
                case CFRProjectState.project_closed_in_view:
                case CFRProjectState.project_closed_param_draft:
                case CFRProjectState.project_closed_vtm_draft:
                    return FindResource("icon_view");
                case CFRProjectState.project_reviewed:
                    return FindResource("icon_qc");
                case CFRProjectState.project_approved:
                    return FindResource("icon_approve");
                case CFRProjectState.project_released:
                    return FindResource("icon_empty");
                // Idle shows no icon.
                case CFRProjectState.idle:
                    return null;
                default:
                    return null;
            }
        }
    }
}
