/*
 * Carries the input for creating a local user: name, email, password, a password-change flag and
 * role ids.
 */
namespace BrameLor.Application.Admin.Common;

public class CreateLocalUserDto
{
    public required string FullName { get; set; }
    public required string Email { get; set; }
    public required string Password { get; set; }
    public bool RequirePasswordChange { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a request that omits role ids has none rather than null.
    /// </summary>
    public List<int> RoleIds { get; set; } = new();
}
