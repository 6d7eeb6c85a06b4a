using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BrameLor.Tests;

[Collection("server")]
public class AuthTests(ServerFactory factory)
{
    [Fact]
    public async Task Admin_signs_in_and_the_token_is_accepted()
    {
        var client = await factory.AdminAsync();

        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");

        Assert.Equal(ServerFactory.AdminEmail, me.GetProperty("email").GetString());
        Assert.Contains("Админ", me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
    }

    [Fact]
    public async Task Wrong_password_and_missing_token_answer_401()
    {
        var client = factory.CreateClient();

        var response = await client.PostAsJsonAsync("/api/auth/login", new { email = ServerFactory.AdminEmail, password = "wrong" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Only a non-empty message is required, not its wording.
        Assert.False(string.IsNullOrEmpty(body.GetProperty("error").GetString()));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task A_directory_users_first_sign_in_is_refused_without_a_licence()
    {
        var client = factory.CreateClient();

        var response = await client.PostAsJsonAsync("/api/auth/login", new { email = "CORP\\ivanov", password = "Directory#1" });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("LICENSE_INVALID", body.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Windows_sign_in_challenges_with_negotiate()
    {
        // Without credentials the endpoint answers 401 with a Negotiate challenge for Windows
        // sign-in.
        var response = await factory.CreateClient().PostAsync("/api/auth/login-sso", null);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Contains("Negotiate", response.Headers.WwwAuthenticate.ToString());
    }

    [Fact]
    public async Task The_offline_ticket_verifies_with_the_served_public_key()
    {
        var client = factory.CreateClient();
        var login = await (await client.PostAsJsonAsync("/api/auth/login", new { email = ServerFactory.AdminEmail, password = ServerFactory.AdminPassword }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var pem = (await client.GetFromJsonAsync<JsonElement>("/api/auth/offline-ticket/public-key")).GetProperty("publicKeyPem").GetString()!;
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);

        // Issuer and audience are not checked; the test only needs the ticket to be signed by the
        // key the server hands out.
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(login.GetProperty("offlineTicket").GetString(), new TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            IssuerSigningKey = new RsaSecurityKey(rsa)
        });

        Assert.True(result.IsValid);
        Assert.Equal("offline_ticket", result.Claims["typ"]);
        // The ticket is not an access token.
        var other = factory.CreateClient();
        other.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("offlineTicket").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/api/auth/me")).StatusCode);
    }
}
