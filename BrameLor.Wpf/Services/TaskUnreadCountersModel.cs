/*
 * Immutable value record pairing a task id with file, comment and checklist counts.
 */
namespace BrameLor.Wpf.Services;

public sealed record TaskUnreadCountersModel(
    Guid TaskId,
    int TotalFilesCount,
    int UnreadFilesCount,
    int TotalCommentsCount,
    int UnreadCommentsCount,
    int ChecklistTotalItemsCount,
    int ChecklistCompletedItemsCount
);
