namespace BrameLor.Domain.Entities;

/// <summary>
/// A file of the virtual file system with its versions, lock and explicit permissions.
/// </summary>
public class File
{
    public Guid Id { get; set; }

    public string Path { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public Guid? ProjectId { get; set; }

    public long CreatedById { get; set; }

    public DateTime CreatedAt { get; set; }

    public Project? Project { get; set; }

    public User CreatedBy { get; set; } = null!;

    public FileLock? Lock { get; set; }

    public ICollection<FileVersion> Versions { get; set; } = new List<FileVersion>();

    public ICollection<FilePermission> Permissions { get; set; } = new List<FilePermission>();

    /// <summary>
    /// The latest of the loaded versions, by version number; null when none is loaded.
    /// </summary>
    public FileVersion? GetCurrentVersion() => Versions.OrderByDescending(v => v.VersionNumber).FirstOrDefault();

    /// <summary>
    /// Checks the loaded explicit permissions: the creator may do anything, anyone else needs an
    /// unexpired grant, to them or to one of their roles, of at least the required level.
    /// </summary>
    public FilePermissionResult CheckPermission(long userId, List<int> userRoleIds, FilePermissionType permission)
    {
        if (CreatedById == userId)
            return new FilePermissionResult { IsAllowed = true };

        var now = DateTime.UtcNow;
        var allowed = Permissions.Any(p =>
            (p.UserId == userId || (p.RoleId.HasValue && userRoleIds.Contains(p.RoleId.Value))) &&
            (p.ExpiresAt == null || p.ExpiresAt > now) &&
            p.PermissionType >= permission);

        return new FilePermissionResult { IsAllowed = allowed };
    }
}
