/*
 * Holds AdGuid, full name and email, all required and init-only.
 */
namespace BrameLor.Application.Common.Models;

public class AdUser
{
    public required Guid AdGuid { get; init; }
    public required string FullName { get; init; }
    public required string Email { get; init; }
}
