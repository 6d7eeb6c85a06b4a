using System.Security.Claims;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.WebApi.Services;

/// <summary>
/// The signed-in user of the current request (or hub call), read from the access token's claims;
/// UserId is null when the request is anonymous.
/// </summary>
public class CurrentUserService : ICurrentUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentUserService(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

    /// <summary>The user that work outside a request (a Hangfire job) runs as, in this scope.</summary>
    public ClaimsPrincipal? RunAs { get; set; }

    private ClaimsPrincipal? User => RunAs ?? _httpContextAccessor.HttpContext?.User;

    public long? UserId => long.TryParse(User?.FindFirstValue(JwtClaims.Subject), out var id) ? id : null;

    public string? UserName => User?.FindFirstValue(JwtClaims.Name);

    public IReadOnlyList<string> UserRoles => User?.FindAll(JwtClaims.Role).Select(c => c.Value).ToList() ?? new List<string>();

    public string? UserEmail => User?.FindFirstValue(JwtClaims.Email);

    public string? FullName => UserName;
}
