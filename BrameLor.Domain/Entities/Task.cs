namespace BrameLor.Domain.Entities;

/// <summary>
/// A task of a project; ReadableId is the project prefix and a running number, and the legacy single AssigneeId stands beside the Assignees list.
/// </summary>
public class Task
{
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);

    public DateTime? DeadlineAt { get; set; }

    public string Title { get; set; } = string.Empty;

    public long CreatedById { get; set; }

    public long? AssigneeId { get; set; }

    public string ReadableId { get; set; } = string.Empty;

    public long StatusId { get; set; }

    public string Description { get; set; } = string.Empty;

    public long PriorityId { get; set; }

    public DateTime UpdatedAt { get; set; }

    public TaskStatus Status { get; set; } = null!;

    public Project Project { get; set; } = null!;

    public User? Assignee { get; set; }

    public User CreatedBy { get; set; } = null!;

    public Priority Priority { get; set; } = null!;

    public ICollection<TaskAssignee> Assignees { get; set; } = new List<TaskAssignee>();

    public ICollection<TaskAuditor> Auditors { get; set; } = new List<TaskAuditor>();
}
