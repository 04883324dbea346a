/*
 * Shows the group name "All", in any letter case, as its localized text and passes other values
 * through, turning null into an empty string. It never writes back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace pl.elmetix.MyDeskViewer;

public sealed class DefaultGroupNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is string text && string.Equals(text, "All", StringComparison.OrdinalIgnoreCase)
            ? Localization.Get("All")
            : value ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
