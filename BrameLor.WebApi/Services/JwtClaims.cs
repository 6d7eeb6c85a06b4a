namespace BrameLor.WebApi.Services;

/// <summary>Claim names of the access token, as the client reads them.</summary>
public static class JwtClaims
{
    public const string Subject = "sub";
    public const string Email = "email";
    public const string Role = "role";
    public const string Name = "name";
    public const string Type = "typ";
    public const string OfflineTicketType = "offline_ticket";
}
