/*
 * Sorts task statuses into summary categories by substring tests on the lowercased status name,
 * and parses a category name coming from a drill-down. MatchesCategory combines the tests: Total
 * and unknown categories accept everything, and Upcoming is whatever is neither in progress nor
 * completed, including empty and whitespace-only names.
 */
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Классификация статуса задачи для сводки по проекту.
/// </summary>
public static class ProjectTaskSummaryClassifier
{
    /// <summary>Задача в работе по имени статуса.</summary>
    public static bool IsInProgress(string? statusName)
    {
        if (string.IsNullOrWhiteSpace(statusName))
            return false;

        var lower = statusName.ToLowerInvariant();
        // Substring tests make both "В работе" and "In Progress" match without relying on an exact
        // list of status names.
        return lower.Contains("работ", StringComparison.Ordinal)
            || lower.Contains("progress", StringComparison.Ordinal);
    }

    /// <summary>Задача завершена по имени статуса.</summary>
    public static bool IsCompleted(string? statusName)
    {
        if (string.IsNullOrWhiteSpace(statusName))
            return false;

        var lower = statusName.ToLowerInvariant();
        return lower.Contains("заверш", StringComparison.Ordinal)
            || lower.Contains("done", StringComparison.Ordinal)
            || lower.Contains("complete", StringComparison.Ordinal);
    }

    /// <summary>Проверка принадлежности статуса категории сводки.</summary>
    public static bool MatchesCategory(string? statusName, ProjectTaskSummaryCategory category) =>
        category switch
        {
            ProjectTaskSummaryCategory.Total => true,
            ProjectTaskSummaryCategory.InProgress => IsInProgress(statusName),
            ProjectTaskSummaryCategory.Completed => IsCompleted(statusName),
            ProjectTaskSummaryCategory.Upcoming =>
                string.IsNullOrEmpty(statusName) ||
                (!IsInProgress(statusName) && !IsCompleted(statusName)),
            _ => true
        };

    /// <summary>Разбор категории из штриха drill-down.</summary>
    public static bool TryParseCategory(string? value, out ProjectTaskSummaryCategory category)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Blank input reports failure but still sets Total, so callers that ignore the result
            // fall back to the full count.
            category = ProjectTaskSummaryCategory.Total;
            return false;
        }

        // Matching is case-insensitive; Enum.TryParse also accepts numeric strings, including
        // values outside the defined members.
        return Enum.TryParse(value, ignoreCase: true, out category);
    }
}
