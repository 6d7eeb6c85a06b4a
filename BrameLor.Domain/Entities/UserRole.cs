namespace BrameLor.Domain.Entities;

/// <summary>
/// Joins a user to a system role; keyed by (UserId, RoleId).
/// </summary>
public class UserRole
{
    public long UserId { get; set; }

    public int RoleId { get; set; }

    public Role Role { get; set; } = null!;
}
