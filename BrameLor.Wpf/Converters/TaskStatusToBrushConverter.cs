/*
 * Maps a task status string to a brush. Convert reads ConverterParameter to choose an opaque
 * foreground color or a faint translucent background. ResolveKind picks a StatusKind by
 * case-insensitive substring checks in Russian or English. Both switches share that kind and fall
 * back to gray for Unknown. ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BrameLor.Wpf.Converters;

/// <summary>
/// Конвертер для окраски статуса задачи, где статусом является строка (например "Просрочена", "Выполнена").
/// параметр ConverterParameter="fg" возвращает цвет переднего плана, иначе цвет фона (отображается полупрозрачно или легким оттенком).
/// </summary>
public sealed class TaskStatusToBrushConverter : IValueConverter
{
    private enum StatusKind
    {
        Unknown,
        InProgress,
        Completed,
        Overdue,
        Partial
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        var statusName = value as string ?? string.Empty;
        // A missing or non-string parameter defaults to "bg". The value is trimmed and lowercased,
        // so " FG " selects foreground, and any other text selects background.
        var fgParam = (parameter as string ?? "bg").Trim().ToLowerInvariant();

        var kind = ResolveKind(statusName);

        if (fgParam == "fg")
        {
            // Возвращаем кисти переднего плана
            return kind switch
            {
                StatusKind.Completed => new SolidColorBrush(Color.FromRgb(46, 125, 50)), // Нежный темно-зелёный
                StatusKind.Overdue => new SolidColorBrush(Color.FromRgb(198, 40, 40)),   // Нежный темно-красный
                StatusKind.Partial => new SolidColorBrush(Color.FromRgb(245, 124, 0)),  // Нежный оранжевый
                StatusKind.InProgress => new SolidColorBrush(Color.FromRgb(21, 101, 192)), // Нежный синий
                _ => new SolidColorBrush(Color.FromRgb(97, 97, 97))                     // Темно-серый
            };
        }
        else
        {
            // Возвращаем кисти фона
            return kind switch
            {
                StatusKind.Completed => new SolidColorBrush(Color.FromArgb(36, 76, 175, 80)), // Полупрозрачный зелёный
                StatusKind.Overdue => new SolidColorBrush(Color.FromArgb(36, 239, 83, 80)),   // Полупрозрачный красный
                StatusKind.Partial => new SolidColorBrush(Color.FromArgb(38, 255, 152, 0)),  // Полупрозрачный оранжевый
                StatusKind.InProgress => new SolidColorBrush(Color.FromArgb(36, 66, 165, 245)), // Полупрозрачный синий
                _ => new SolidColorBrush(Color.FromArgb(24, 158, 158, 158))                     // Полупрозрачный серый
            };
        }
    }

    private static StatusKind ResolveKind(string statusName)
    {
        if (string.IsNullOrWhiteSpace(statusName)) return StatusKind.Unknown;

        // The order matters and the first match wins. "Просрочена, частично оплачена" is Overdue
        // because that check comes first. "Частично оплачено" is Partial because "частич" is
        // tested before "оплач".
        if (statusName.Contains("просроч", StringComparison.OrdinalIgnoreCase) || statusName.Contains("overdue", StringComparison.OrdinalIgnoreCase))
            return StatusKind.Overdue;
        if (statusName.Contains("частич", StringComparison.OrdinalIgnoreCase) || statusName.Contains("partial", StringComparison.OrdinalIgnoreCase))
            return StatusKind.Partial;
        if (statusName.Contains("оплач", StringComparison.OrdinalIgnoreCase) ||
            statusName.Contains("заверш", StringComparison.OrdinalIgnoreCase) ||
            statusName.Contains("выполн", StringComparison.OrdinalIgnoreCase) || 
            statusName.Contains("done", StringComparison.OrdinalIgnoreCase) || 
            statusName.Contains("complete", StringComparison.OrdinalIgnoreCase))
            return StatusKind.Completed;
        // "progress" already covers "in progress", so any text containing "progress" is InProgress
        // unless an earlier rule matched.
        if (statusName.Contains("ожида", StringComparison.OrdinalIgnoreCase) || 
            statusName.Contains("в работ", StringComparison.OrdinalIgnoreCase) || 
            statusName.Contains("in progress", StringComparison.OrdinalIgnoreCase) || 
            statusName.Contains("progress", StringComparison.OrdinalIgnoreCase))
            return StatusKind.InProgress;

        return StatusKind.Unknown;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
