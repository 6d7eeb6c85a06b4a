namespace BrameLor.Domain.Entities;

/// <summary>
/// Joins a role to a permission; keyed by (RoleId, PermissionId).
/// </summary>
public class RolePermission
{
    public int RoleId { get; set; }

    public int PermissionId { get; set; }

    public Permission Permission { get; set; } = null!;
}
