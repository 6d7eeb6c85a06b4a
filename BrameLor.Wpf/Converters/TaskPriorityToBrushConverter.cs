/*
 * Maps a task priority name to a colored SolidColorBrush for one-way WPF bindings. Convert treats
 * any value that is not a string as empty text. ResolveKind sorts the name into a PriorityKind by
 * case-insensitive substring checks in Russian or English. The switch then turns that kind into a
 * fixed opaque RGB color. ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BrameLor.Wpf.Converters;

/// <summary>
/// Конвертер для окраски приоритета задачи (критический, высокий, средний, низкий).
/// </summary>
public sealed class TaskPriorityToBrushConverter : IValueConverter
{
    /// <summary>
    /// Unknown comes first, so default(PriorityKind) is Unknown.
    /// </summary>
    private enum PriorityKind
    {
        Unknown,
        Low,
        Medium,
        High,
        Critical
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        var priorityName = value as string ?? string.Empty;
        var kind = ResolveKind(priorityName);

        // Every call allocates a new brush. An empty or unrecognized name gets light gray
        // (189,189,189), which is lighter than the gray used for Low (158,158,158).
        return kind switch
        {
            PriorityKind.Critical => new SolidColorBrush(Color.FromRgb(198, 40, 40)), // Нежный темно-красный
            PriorityKind.High => new SolidColorBrush(Color.FromRgb(230, 81, 0)),      // Нежный оранжевый/янтарный
            PriorityKind.Medium => new SolidColorBrush(Color.FromRgb(21, 101, 192)),   // Нежный синий
            PriorityKind.Low => new SolidColorBrush(Color.FromRgb(158, 158, 158)),     // Серый
            _ => new SolidColorBrush(Color.FromRgb(189, 189, 189))                    // Слабый нейтральный серый
        };
    }

    private static PriorityKind ResolveKind(string priorityName)
    {
        if (string.IsNullOrWhiteSpace(priorityName)) return PriorityKind.Unknown;
        
        // The checks run in the order Critical, High, Medium, Low, and the first match wins. For
        // example, "Высокий" contains "высок" and becomes High, and "Normal" becomes Medium
        // through "normal".
        if (priorityName.Contains("критич", StringComparison.OrdinalIgnoreCase) || priorityName.Contains("critical", StringComparison.OrdinalIgnoreCase))
            return PriorityKind.Critical;
        if (priorityName.Contains("высок", StringComparison.OrdinalIgnoreCase) || priorityName.Contains("high", StringComparison.OrdinalIgnoreCase))
            return PriorityKind.High;
        if (priorityName.Contains("средн", StringComparison.OrdinalIgnoreCase) || priorityName.Contains("medium", StringComparison.OrdinalIgnoreCase) || priorityName.Contains("normal", StringComparison.OrdinalIgnoreCase))
            return PriorityKind.Medium;
        if (priorityName.Contains("низк", StringComparison.OrdinalIgnoreCase) || priorityName.Contains("low", StringComparison.OrdinalIgnoreCase))
            return PriorityKind.Low;

        return PriorityKind.Unknown;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
