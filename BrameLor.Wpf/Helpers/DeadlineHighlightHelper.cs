/*
 * Classifies a task deadline as overdue, due soon or neither for highlighting, comparing calendar
 * dates in local time and ignoring tasks whose status is terminal.
 */
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Подсветка столбца «Срок» для календарного списка задач.
/// </summary>
public static class DeadlineHighlightHelper
{
    /// <summary>
    /// Категория подсветки срока в списке задач.
    /// </summary>
    public enum DeadlineHighlightKind
    {
        None,
        DueSoon,
        Overdue
    }

    public static DeadlineHighlightKind GetKind(DateTime? deadlineAt, string? statusName = null, DateTime? nowLocal = null)
    {
        if (!deadlineAt.HasValue)
            return DeadlineHighlightKind.None;

        if (IsCompletedStatus(statusName))
            return DeadlineHighlightKind.None;

        var now = nowLocal ?? DateTime.Now;
        var deadline = ToLocal(deadlineAt.Value);
        // Only dates count: a deadline at 23:00 today is 0 days and DueSoon, yesterday is -1 and
        // Overdue, four days ahead is None.
        var days = (deadline.Date - now.Date).Days;

        if (days < 0)
            return DeadlineHighlightKind.Overdue;

        if (days <= 3)
            return DeadlineHighlightKind.DueSoon;

        return DeadlineHighlightKind.None;
    }

    public static bool IsCompletedStatus(string? statusName)
    {
        // A missing or blank status never counts as completed.
        if (string.IsNullOrWhiteSpace(statusName))
            return false;

        return TaskStatusNames.TerminalStatuses.Contains(statusName);
    }

    /// <summary>
    /// An Unspecified kind is treated as UTC before conversion; a Local value passes through
    /// unchanged.
    /// </summary>
    private static DateTime ToLocal(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value.ToLocalTime(),
            DateTimeKind.Local => value,
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime()
        };
}
