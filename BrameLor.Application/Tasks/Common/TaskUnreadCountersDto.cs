namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Серверные непрочитанные счётчики вкладок задачи.
/// </summary>
public sealed record TaskUnreadCountersDto(
    Guid TaskId,
    /// <summary>Всего файлов, прикреплённых к задаче.</summary>
    int TotalFilesCount,
    /// <summary>Непрочитанные файлы для текущего пользователя.</summary>
    int UnreadFilesCount,
    /// <summary>Всего комментариев.</summary>
    int TotalCommentsCount,
    /// <summary>Непрочитанные комментарии для текущего пользователя.</summary>
    int UnreadCommentsCount,
    /// <summary>Всего пунктов чеклиста.</summary>
    int ChecklistTotalItemsCount,
    /// <summary>Отмечено как выполненные пунктов чеклиста.</summary>
    int ChecklistCompletedItemsCount);
