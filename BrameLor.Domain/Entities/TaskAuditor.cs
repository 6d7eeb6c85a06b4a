namespace BrameLor.Domain.Entities;

/// <summary>
/// A user who oversees a task; keyed by (TaskId, UserId).
/// </summary>
public class TaskAuditor
{
    public Guid TaskId { get; set; }

    public long UserId { get; set; }

    public long AssignedById { get; set; }

    public DateTime AssignedAt { get; set; }

    public Task Task { get; set; } = null!;
}
