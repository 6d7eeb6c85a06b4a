namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO роли с её разрешениями и числом пользователей.
/// </summary>
public class RoleDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<string> Permissions { get; set; } = new();
    public int UsersCount { get; set; }
}
