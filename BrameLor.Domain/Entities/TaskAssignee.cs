namespace BrameLor.Domain.Entities;

/// <summary>
/// A user assigned to a task, with when they started and completed their part; keyed by (TaskId, UserId).
/// </summary>
public class TaskAssignee
{
    public Guid TaskId { get; set; }

    public long UserId { get; set; }

    public long AssignedById { get; set; }

    public DateTime AssignedAt { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }
}
