/*
 * Carries a user's id, full name, email and active flag.
 */
namespace BrameLor.Application.Users.Common;

public class UserDto
{
    public long Id { get; set; }
    public required string FullName { get; set; }
    public required string Email { get; set; }
    public bool IsActive { get; set; }
}
