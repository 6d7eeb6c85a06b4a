namespace BrameLor.Domain.Entities;

/// <summary>
/// An explicit permission on a file for a user or for a role.
/// </summary>
public class FilePermission
{
    public Guid Id { get; set; }

    public Guid FileId { get; set; }

    public long? UserId { get; set; }

    public int? RoleId { get; set; }

    public FilePermissionType PermissionType { get; set; }

    public DateTime GrantedAt { get; set; }

    public long GrantedById { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public string? Comment { get; set; }

    public User? User { get; set; }

    public Role? Role { get; set; }

    public User GrantedBy { get; set; } = null!;
}
