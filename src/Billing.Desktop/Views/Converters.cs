/*
 * Value converters for XAML bindings: one shows stored UTC times in local time, and one turns a
 * status value into its localized Status_ text. Both are display-only.
 */
using System.Globalization;
using System.Windows.Data;
using Billing.Desktop.Localization;

namespace Billing.Desktop.Views;

/// <summary>Shows a stored UTC time in the local time zone.</summary>
public sealed class LocalTimeConverter : IValueConverter
{
    /// <summary>
    /// The Kind is forced to Utc before conversion; anything that is not a DateTime is returned
    /// unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is DateTime utc ? DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime() : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Shows an invoice status through its Status_* string.</summary>
public sealed class StatusConverter : IValueConverter
{
    /// <summary>
    /// Builds the key from the value's text; for example, Paid looks up "Status_Paid".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Tr.Get("Status_" + value);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
