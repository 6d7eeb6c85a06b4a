/*
 * MediatR notification for a user mentioned in a task comment; unlike the task events above it is
 * a class with no occurrence time.
 */
using MediatR;

namespace BrameLor.Domain.Events.TaskManagement;

/// <summary>
/// Событие: пользователь был упомянут в комментарии задачи
/// </summary>
public class UserMentionedInCommentEvent : INotification
{
    public required Guid CommentId { get; init; }
    public required Guid TaskId { get; init; }
    public required long MentionedUserId { get; init; }
    public required long MentionedByUserId { get; init; }
    public required string CommentContent { get; init; }
    /// <summary>
    /// Optional, so handlers must cope with a missing title.
    /// </summary>
    public string? TaskTitle { get; init; }
}
