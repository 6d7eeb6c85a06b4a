namespace BrameLor.Domain.Entities;

/// <summary>
/// A user's membership of a project; keyed by (ProjectId, UserId). RoleId names the project role, Role keeps the legacy text name.
/// </summary>
public class ProjectMember
{
    public Guid ProjectId { get; set; }

    public long UserId { get; set; }

    public string Role { get; set; } = string.Empty;

    public int RoleId { get; set; }

    public Role? ProjectRole { get; set; }

    public User User { get; set; } = null!;
}
