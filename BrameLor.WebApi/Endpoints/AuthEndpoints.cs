using System.Security.Cryptography;
using BrameLor.Application.Authentication.Commands;
using BrameLor.Stubs.Directory;
using MediatR;
using Microsoft.IdentityModel.Tokens;

namespace BrameLor.WebApi.Endpoints;

public static class AuthEndpoints
{
    public record LoginRequest(string Email, string Password);

    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/auth");

        group.MapPost("login", async (LoginRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new LoginCommand(request.Email, request.Password), ct)))
            .AllowAnonymous();

        // Only this route authenticates with the Windows sign-in scheme. The signed-in Windows
        // name is passed on, or an empty string when there is none.
        group.MapPost("login-sso", async (HttpContext context, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new LoginSsoCommand(context.User.Identity?.Name ?? string.Empty), ct)))
            .RequireAuthorization(policy => policy.AddAuthenticationSchemes(WindowsSignInHandler.SchemeName).RequireAuthenticatedUser());

        // Echoes the caller's token claims without a database lookup. A missing claim comes back
        // null.
        group.MapGet("me", (HttpContext context) => Results.Ok(new
        {
            userId = context.User.FindFirst(Services.JwtClaims.Subject)?.Value,
            email = context.User.FindFirst(Services.JwtClaims.Email)?.Value,
            name = context.User.FindFirst(Services.JwtClaims.Name)?.Value,
            roles = context.User.FindAll(Services.JwtClaims.Role).Select(c => c.Value)
        })).RequireAuthorization();

        // Anonymous so a client can fetch the key before signing in. Only the public part is
        // exported, as PEM.
        group.MapGet("offline-ticket/public-key", (RsaSecurityKey key) =>
            Results.Ok(new { publicKeyPem = key.Rsa.ExportSubjectPublicKeyInfoPem() }))
            .AllowAnonymous();

        return app;
    }
}
