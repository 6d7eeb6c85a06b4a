using BrameLor.Domain.Enums;

namespace BrameLor.Domain.Entities;

/// <summary>
/// A deadline reminder that was sent; its IdempotencyKey keeps a reminder from being sent twice.
/// </summary>
public class TaskDeadlineReminderLog
{
    public Guid Id { get; set; }

    public Guid TaskId { get; set; }

    public long UserId { get; set; }

    public TaskDeadlineReminderKind Kind { get; set; }

    public string IdempotencyKey { get; set; } = string.Empty;

    public DateTime SentAt { get; set; }
}
