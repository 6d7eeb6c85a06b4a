namespace BrameLor.Domain.Entities;

/// <summary>
/// A person who signs in: a local account (UserSource "local", with a password hash), a directory account ("ad", with AdGuid) or the system ("internal").
/// </summary>
public class User
{
    public long Id { get; set; }

    public bool IsActive { get; set; }

    public Guid? AdGuid { get; set; }

    public string Email { get; set; } = string.Empty;

    public string UserSource { get; set; } = string.Empty;

    public string? PasswordHash { get; set; }

    public string FullName { get; set; } = string.Empty;

    public bool IsActivated { get; set; }

    public DateTime CreatedAt { get; set; }

    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}
