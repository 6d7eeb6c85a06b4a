namespace BrameLor.Domain.Entities;

/// <summary>
/// One entry of a task's activity history; ChangeDescription holds JSON.
/// </summary>
public class TaskActivity
{
    public Guid Id { get; set; }

    public DateTime CreatedAt { get; set; }

    public string ActionType { get; set; } = string.Empty;

    public string ChangeDescription { get; set; } = string.Empty;

    public Guid TaskId { get; set; }

    public long UserId { get; set; }

    public Task Task { get; set; } = null!;

    public User User { get; set; } = null!;
}
