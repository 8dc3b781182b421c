using System;
using System.Windows.Controls;

namespace CALTADEX.UIKit.Controls {
    public class BoolEventArgs : EventArgs {
        public BoolEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    /// <summary>
    /// A CheckBox that reports its new value through Changed. It is raised from a user's click only,
    /// so a binding that sets IsChecked while the window loads writes nothing.
    /// </summary>
    public class BoolToggle : CheckBox {
        public event EventHandler<BoolEventArgs>? Changed;

        protected override void OnClick() {
            base.OnClick();
            Changed?.Invoke(this, new BoolEventArgs(IsChecked == true));
        }
    }
}
