using BrameLor.Domain.Enums;
using MediatR;

namespace BrameLor.Domain.Events.TaskManagement;

/// <summary>
/// Событие: приближается дедлайн задачи
/// </summary>
public record DeadlineApproachingEvent() : INotification
{
    public required Guid TaskId { get; init; }
    
    /// <summary>Исполнитель (для совместимости); могут быть заполнены только создатель/контролёр.</summary>
    public long? AssigneeId { get; init; }
    
    /// <summary>Получатели напоминания (исполнитель и/или создатель, контролёр).</summary>
    public IReadOnlyList<long>? RecipientUserIds { get; init; }
    
    public required string TaskTitle { get; init; }
    public required DateTime Deadline { get; init; }
    /// <summary>
    /// Kind tells handlers which reminder this is. AssigneeId and RecipientUserIds are both
    /// optional, so either may be null.
    /// </summary>
    public required TaskDeadlineReminderKind Kind { get; init; }
    public string? Message { get; init; }
    
    /// <summary>
    /// Recomputed against the current UTC time on every read, so it shrinks over time and goes
    /// negative once the deadline passes. A Deadline 90 minutes ahead gives 1.5. Deadline must be
    /// UTC or the result is shifted.
    /// </summary>
    public double HoursRemaining => (Deadline - DateTime.UtcNow).TotalHours;
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
