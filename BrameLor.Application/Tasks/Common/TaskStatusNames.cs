namespace BrameLor.Application.Tasks.Common;

/// <summary>Канонические имена статусов задач (совпадают с <c>task_statuses</c>).</summary>
public static class TaskStatusNames
{
    /// <summary>
    /// Lookups by these values must match the task_statuses rows exactly apart from letter case.
    /// </summary>
    public const string New = "Новая";
    public const string InProgress = "В работе";
    public const string OnReview = "На проверке";
    public const string Completed = "Завершена";
    public const string Rejected = "Отклонена";

    /// <summary>Статусы, которые исполнитель не выставляет вручную.</summary>
    public static readonly HashSet<string> AssigneeForbiddenManualStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        OnReview,
        Completed,
    };

    /// <summary>Терминальные статусы.</summary>
    public static readonly HashSet<string> TerminalStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        Completed,
        Rejected,
    };

    /// <summary>Статусы, из которых задача автоматически переводится в «На проверке».</summary>
    public static readonly HashSet<string> AutoPromoteToOnReviewFromStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        New,
        InProgress,
    };
}
