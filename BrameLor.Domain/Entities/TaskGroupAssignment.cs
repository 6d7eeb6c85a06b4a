namespace BrameLor.Domain.Entities;

/// <summary>
/// A task assigned to a user group.
/// </summary>
public class TaskGroupAssignment
{
    public Guid Id { get; set; }

    public Guid TaskId { get; set; }

    public Guid UserGroupId { get; set; }

    public DateTime AssignedAt { get; set; }

    public Task Task { get; set; } = null!;
}
