using MediatR;

namespace BrameLor.Domain.Events.TaskManagement;

/// <summary>
/// Событие изменения состава или выполнения пунктов чек-листа задачи.
/// </summary>
public record TaskChecklistChangedEvent() : INotification
{
    public required Guid TaskId { get; init; }
    public required Guid ProjectId { get; init; }
    public required string TaskTitle { get; init; }
    public required long ActorUserId { get; init; }
    /// <summary>
    /// Free text describing the change; handlers receive it without knowing which items changed.
    /// </summary>
    public required string ChangeSummary { get; init; }
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
