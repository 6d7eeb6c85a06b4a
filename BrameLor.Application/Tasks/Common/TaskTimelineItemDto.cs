/*
 * Task projection holding ids, title, status, priority, creation time and an optional deadline.
 */
namespace BrameLor.Application.Tasks.Common;

public sealed record TaskTimelineItemDto(
    Guid Id,
    Guid ProjectId,
    string Title,
    long StatusId,
    long PriorityId,
    DateTime CreatedAt,
    DateTime? DeadlineAt);
