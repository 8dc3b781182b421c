/*
 * A binding converter that returns the value unchanged in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CALTADEX.UIKit;

public class NullConverter : IValueConverter {
  public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture) => value;
  public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) => value;
}
