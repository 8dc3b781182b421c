// Stand-in: the few WPF names that the GxP client library's files use (converter interfaces,
// Visibility, the save dialog), for the library's net10.0 build only, which the tests run on a
// machine without WPF. The vc program uses the net10.0-windows build with the real WPF.
using System.Globalization;

namespace System.Windows
{
    public enum Visibility { Visible, Hidden, Collapsed }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
        object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture);
    }
}

namespace Microsoft.Win32
{
    /// <summary>
    /// Without a desktop there is no one to choose a file: the dialog is always cancelled.
    /// </summary>
    public class SaveFileDialog
    {
        public string InitialDirectory { get; set; } = "";
        public bool RestoreDirectory { get; set; }
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool? ShowDialog() => false;
    }
}
