/*
 * Maps a debug message category to a solid brush, with one fixed colour per category handled in
 * the switch and gray for anything else.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Converters;

public class DebugCategoryToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DebugMessageCategory category)
        {
            // Each call allocates a new, unfrozen brush. Info and any unlisted category value
            // share the same RGB 158 gray.
            return category switch
            {
                DebugMessageCategory.Network => new SolidColorBrush(Color.FromRgb(76, 175, 80)), // Green
                DebugMessageCategory.FileDownload => new SolidColorBrush(Color.FromRgb(66, 165, 245)), // Blue
                DebugMessageCategory.FileUpload => new SolidColorBrush(Color.FromRgb(255, 167, 38)), // Orange
                DebugMessageCategory.Cache => new SolidColorBrush(Color.FromRgb(38, 198, 218)), // Cyan
                DebugMessageCategory.DeltaSync => new SolidColorBrush(Color.FromRgb(156, 204, 101)), // Light Green
                DebugMessageCategory.Update => new SolidColorBrush(Color.FromRgb(171, 71, 188)), // Purple
                DebugMessageCategory.Info => new SolidColorBrush(Color.FromRgb(158, 158, 158)), // Gray
                _ => new SolidColorBrush(Color.FromRgb(158, 158, 158))
            };
        }

        // Input that is not a DebugMessageCategory, including null, gets Colors.Gray. That is a
        // darker gray than the 158 gray used inside the switch.
        return new SolidColorBrush(Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The binding is one-way only, so converting back is not supported.
        throw new NotSupportedException();
    }
}
