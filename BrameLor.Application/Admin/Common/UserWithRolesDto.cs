namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO пользователя с его системными ролями.
/// </summary>
public class UserWithRolesDto
{
    public long Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string UserSource { get; set; } = string.Empty;
    /// <summary>
    /// Nullable because local users are created without an AdGuid, while AD registration always
    /// sets one.
    /// </summary>
    public Guid? AdGuid { get; set; }
    public bool IsActive { get; set; }
    public bool IsActivated { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<RoleDto> Roles { get; set; } = new();
}
