/*
 * Picks the foreground brush for a deadline from a planned deadline value and a status string.
 * DeadlineHighlightHelper.GetKind classifies the pair, and this converter only pulls the two bound
 * values out of the array and maps the result to a brush. The two fixed brushes are static and
 * shared by every binding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BrameLor.Wpf.Helpers;

namespace BrameLor.Wpf.Converters;

public sealed class DeadlineHighlightBrushConverter : IMultiValueConverter
{
    private static readonly SolidColorBrush OverdueBrush = new(
        Color.FromRgb(0xC6, 0x28, 0x28));

    private static readonly SolidColorBrush DueSoonBrush = new(
        Color.FromRgb(0xF5, 0xA0, 0x00));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        DateTime? deadlineUtc = null;
        // If the first value is missing or is not a DateTime (null or an unset binding), the
        // deadline stays null and GetKind still decides the kind.
        if (values is { Length: > 0 } && values[0] is DateTime plannedUtc)
        {
            deadlineUtc = plannedUtc;
        }

        // A missing second value or a non-string value gives a null status.
        var status = values is { Length: > 1 } ? values[1] as string : null;
        var kind = DeadlineHighlightHelper.GetKind(deadlineUtc, status);

        // Every other kind falls through a chain: the theme's "MaterialDesignBodyLight" brush,
        // then "MaterialDesignBody", then the converter parameter if it is a Brush, then Gray. A
        // null Application skips both resource lookups.
        return kind switch
        {
            DeadlineHighlightHelper.DeadlineHighlightKind.Overdue => OverdueBrush,
            DeadlineHighlightHelper.DeadlineHighlightKind.DueSoon => DueSoonBrush,
            _ => System.Windows.Application.Current?.TryFindResource("MaterialDesignBodyLight") as Brush
                 ?? System.Windows.Application.Current?.TryFindResource("MaterialDesignBody") as Brush
                 ?? parameter as Brush
                 ?? Brushes.Gray
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
