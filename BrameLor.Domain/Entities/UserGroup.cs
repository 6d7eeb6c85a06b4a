namespace BrameLor.Domain.Entities;

/// <summary>
/// A named group of users that can be given projects and tasks.
/// </summary>
public class UserGroup
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public ICollection<ProjectGroupAccess> ProjectAccesses { get; set; } = new List<ProjectGroupAccess>();

    public ICollection<TaskGroupAssignment> TaskAssignments { get; set; } = new List<TaskGroupAssignment>();

    public ICollection<UserGroupMember> Members { get; set; } = new List<UserGroupMember>();
}
