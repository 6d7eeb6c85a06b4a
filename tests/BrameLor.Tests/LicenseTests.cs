using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using BrameLor.Application.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BrameLor.Tests;

[Collection("server")]
public class LicenseTests(ServerFactory factory)
{
    [Fact]
    public async Task Status_reports_no_valid_licence()
    {
        var client = await factory.AdminAsync();

        var status = await client.GetFromJsonAsync<JsonElement>("/api/v1/license/status");

        Assert.False(status.GetProperty("isBypassed").GetBoolean());
        Assert.False(status.GetProperty("isBusinessApiAllowed").GetBoolean());
        Assert.Equal("LICENSE_INVALID", status.GetProperty("blockCode").GetString());
        // The signed-in administrator takes at least one seat.
        Assert.True(status.GetProperty("usedSeats").GetInt32() >= 1);
    }

    [Fact]
    public async Task A_token_not_signed_by_the_vendors_key_is_refused()
    {
        using var vendor = RSA.Create(2048);
        using var stranger = RSA.Create(2048);
        // This host trusts only the vendor key. The token has valid issuer, audience and claims
        // but is signed by a different key, so only the signature is wrong.
        using var server = factory.WithWebHostBuilder(b => b.UseSetting("LicensePublicKeyPem", vendor.ExportSubjectPublicKeyInfoPem()));
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = LicenseClaimNames.Issuer,
            Audience = LicenseClaimNames.Audience,
            Subject = new ClaimsIdentity([new Claim(LicenseClaimNames.MaxUsers, "100"), new Claim(LicenseClaimNames.Fingerprint, "*")]),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(stranger), SecurityAlgorithms.RsaSha256)
        });
        var client = server.CreateClient();
        // The derived host needs its own sign-in before the install call.
        var login = await (await client.PostAsJsonAsync("/api/auth/login", new { email = ServerFactory.AdminEmail, password = ServerFactory.AdminPassword }))
            .Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());

        var response = await client.PostAsJsonAsync("/api/v1/license/install", new { licenseJwt = token });

        // The install is refused with 400, and the business API stays blocked.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/v1/license/status");
        Assert.False(status.GetProperty("isBusinessApiAllowed").GetBoolean());
    }

    [Fact]
    public async Task Only_an_administrator_may_install()
    {
        var (client, _) = await factory.NewUserAsync();

        // A 403 rather than 400 for a malformed token shows the role check runs before the token
        // is read.
        var response = await client.PostAsJsonAsync("/api/v1/license/install", new { licenseJwt = "x.y.z" });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }
}

public class LicenseRulesTests
{
    [Fact]
    public void Bypass_belongs_to_development_and_test_only()
    {
        // Environment names match without regard to case ("test" passes), and an empty name never
        // allows bypass.
        Assert.True(LicenseRules.IsBypassAllowedForEnvironment("Development"));
        Assert.True(LicenseRules.IsBypassAllowedForEnvironment("test"));
        Assert.False(LicenseRules.IsBypassAllowedForEnvironment("Production"));
        Assert.False(LicenseRules.IsBypassAllowedForEnvironment(""));
    }

    [Fact]
    public void Seats_are_full_when_the_count_reaches_the_limit()
    {
        // A user may be added only while the count is below the limit: 9 of 10 may add, 10 of 10
        // may not.
        Assert.True(LicenseRules.CanAddActiveUser(9, 10));
        Assert.False(LicenseRules.CanAddActiveUser(10, 10));
        // A limit of int.MaxValue or 0 never reports over, while 11 of 10 does.
        Assert.False(LicenseRules.IsOverSeatLimit(500, int.MaxValue));
        Assert.False(LicenseRules.IsOverSeatLimit(500, 0));
        Assert.True(LicenseRules.IsOverSeatLimit(11, 10));
    }

    [Fact]
    public void Modules_parse_aliases_and_keep_unknown_tokens()
    {
        // Semicolon, space and comma all separate tokens. "1c" maps to Finance, and "bogus" is
        // returned in the unknown list instead of failing.
        var modules = LicenseRules.ParseModules("vfs; 1c time-tracking,bogus", out var unknown);

        Assert.Equal(new[] { LicenseModule.Vfs, LicenseModule.Finance, LicenseModule.TimeTracking }.ToHashSet(), modules);
        Assert.Equal(new[] { "bogus" }, unknown);
        // Finance is written back as "finance", not as its "1c" alias.
        Assert.Equal("finance", LicenseRules.ToClaimToken(LicenseModule.Finance));
    }
}
