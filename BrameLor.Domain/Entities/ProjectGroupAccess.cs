namespace BrameLor.Domain.Entities;

/// <summary>
/// A user group's access to a project with a project role.
/// </summary>
public class ProjectGroupAccess
{
    public Guid Id { get; set; }

    public Guid UserGroupId { get; set; }

    public Guid ProjectId { get; set; }

    public DateTime GrantedAt { get; set; }

    public int RoleId { get; set; }

    public Project Project { get; set; } = null!;
}
