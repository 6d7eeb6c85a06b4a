/*
 * MediatR notification for a task handed to an assignee, carrying task id, title, assignee and
 * assigning user in one immutable record.
 */
using MediatR;

namespace BrameLor.Domain.Events.TaskManagement;

/// <summary>
/// Событие назначения задачи исполнителю.
/// </summary>
public record TaskAssignedEvent() : INotification
{
    public required Guid TaskId { get; init; }
    public required long AssigneeId { get; init; }
    public required long AssignedByUserId { get; init; }
    public required string TaskTitle { get; init; }
    /// <summary>
    /// Stamped in UTC at construction unless the publisher sets it.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
