namespace BrameLor.Domain.Entities;

/// <summary>
/// When a user last saw a task's comments and files; one row per task and user.
/// </summary>
public class TaskViewState
{
    public Guid TaskId { get; set; }

    public long UserId { get; set; }

    public DateTime? LastSeenCommentsAt { get; set; }

    public DateTime? LastSeenFilesAt { get; set; }
}
