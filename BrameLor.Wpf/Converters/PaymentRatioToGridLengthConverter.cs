/*
 * Turns a payment ratio into a proportional column width, so that a "paid" column and an "unpaid"
 * column can split a Grid between them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BrameLor.Wpf.Converters;

/// <summary>Назначает долю колонки Star по проценту оплаты.</summary>
public sealed class PaymentRatioToGridLengthConverter : IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // Any value that is not a boxed double (int, decimal, string, null) counts as 0.
        // Out-of-range ratios are clamped, so 1.4 becomes 1.
        var ratio = value is double d ? d : 0d;
        ratio = Math.Clamp(ratio, 0d, 1d);
        // The "unpaid" parameter, matched case-insensitively, flips the share. For example, ratio
        // 0.3 gives the paid column 300* and the unpaid column 700*, so they split 30/70.
        var normalized = string.Equals(
            parameter as string,
            "unpaid",
            StringComparison.OrdinalIgnoreCase)
            ? 1d - ratio
            : ratio;

        // A share near zero returns a fixed zero width rather than a star, so a column with
        // nothing in it collapses fully.
        if (normalized <= 0.0001)
        {
            return new GridLength(0);
        }

        return new GridLength(normalized * 1000, GridUnitType.Star);
    }

    public object ConvertBack(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
