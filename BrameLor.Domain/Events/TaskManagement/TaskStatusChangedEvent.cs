/*
 * MediatR notification for a task's status change, with old and new status passed as plain strings
 * rather than an enum.
 */
using MediatR;

namespace BrameLor.Domain.Events.TaskManagement;

/// <summary>
/// Событие изменения статуса задачи
/// </summary>
public record TaskStatusChangedEvent() : INotification
{
    public required Guid TaskId { get; init; }
    public required long CreatorId { get; init; }
    public required long ChangedByUserId { get; init; }
    public required string TaskTitle { get; init; }
    /// <summary>
    /// Free text, so handlers compare statuses by string value.
    /// </summary>
    public required string OldStatus { get; init; }
    public required string NewStatus { get; init; }
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
