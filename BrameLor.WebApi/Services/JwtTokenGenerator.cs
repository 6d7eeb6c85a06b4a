using System.Security.Claims;
using System.Security.Cryptography;
using BrameLor.Application.Authentication.Common;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Issues the access token and the offline ticket, both signed with the server's RSA key. The
/// offline ticket has its own audience, so it is never accepted as an access token; the client
/// checks it offline with the public key.
/// </summary>
public class JwtTokenGenerator : IJwtTokenGenerator
{
    private readonly JwtSettings _settings;
    private readonly RsaSecurityKey _key;

    public JwtTokenGenerator(JwtSettings settings, RsaSecurityKey key)
    {
        _settings = settings;
        _key = key;
    }

    public AuthenticationResult GenerateTokens(User user)
    {
        var now = DateTime.UtcNow;
        var claims = new List<Claim>
        {
            new(JwtClaims.Subject, user.Id.ToString()),
            new(JwtClaims.Email, user.Email),
            new(JwtClaims.Name, user.FullName)
        };
        claims.AddRange(user.UserRoles.Where(ur => ur.Role != null).Select(ur => new Claim(JwtClaims.Role, ur.Role.Name)));

        var handler = new JsonWebTokenHandler();
        var credentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256);
        var accessToken = handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = _settings.Issuer,
            Audience = _settings.Audience,
            Subject = new ClaimsIdentity(claims),
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddMinutes(_settings.AccessTokenMinutes),
            SigningCredentials = credentials
        });
        var offlineTicket = handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = _settings.Issuer,
            Audience = _settings.OfflineTicketAudience,
            Subject = new ClaimsIdentity(new[]
            {
                new Claim(JwtClaims.Subject, user.Id.ToString()),
                new Claim(JwtClaims.Email, user.Email),
                new Claim(JwtClaims.Type, JwtClaims.OfflineTicketType)
            }),
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddDays(_settings.OfflineTicketDays),
            SigningCredentials = credentials
        });

        return new AuthenticationResult { UserId = user.Id, AccessToken = accessToken, OfflineTicket = offlineTicket };
    }

    /// <summary>
    /// The server's signing key, kept as a PEM file at Jwt:SigningKeyPath and made on first start.
    /// </summary>
    public static RSA LoadOrCreateKey(string path)
    {
        var rsa = RSA.Create(2048);
        if (System.IO.File.Exists(path))
        {
            rsa.ImportFromPem(System.IO.File.ReadAllText(path));
            return rsa;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        System.IO.File.WriteAllText(path, rsa.ExportPkcs8PrivateKeyPem());
        return rsa;
    }
}

/// <summary>Section "Jwt" of the configuration.</summary>
public class JwtSettings
{
    public string Issuer { get; set; } = "BrameLor";
    public string Audience { get; set; } = "BrameLor.Client";
    public string OfflineTicketAudience { get; set; } = "BrameLor.OfflineTicket";
    public int AccessTokenMinutes { get; set; } = 720;
    public int OfflineTicketDays { get; set; } = 14;
    public string SigningKeyPath { get; set; } = "App_Data/jwt-signing-key.pem";
}
