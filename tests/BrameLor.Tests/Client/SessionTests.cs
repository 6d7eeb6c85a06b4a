using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrameLor.Application.Licensing;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrameLor.Tests.Client;

/// <summary>
/// The client's sign-in and session code (linked from BrameLor.Wpf) against the server as the
/// program joins it.
/// </summary>
[Collection("server")]
public class SessionTests(ServerFactory factory)
{
    [Fact]
    public async Task Password_sign_in_is_remembered_and_signs_in_again_at_the_next_start()
    {
        var storage = new MemoryStorage();
        var auth = NewAuth(factory.CreateClient(), new TokenService(storage, new SessionGate()), storage);

        // A wrong password returns null and leaves a message for the user.
        Assert.Null(await auth.LoginAsync(ServerFactory.AdminEmail, "wrong"));
        Assert.False(string.IsNullOrEmpty(auth.LastLoginFailureUserMessage));
        var result = await auth.LoginAsync(ServerFactory.AdminEmail, ServerFactory.AdminPassword);
        Assert.NotNull(result);
        // A successful sign-in stores the public key that later verifies the offline ticket.
        Assert.NotNull(storage.Retrieve("offline_ticket_public_key_pem"));
        // What LoginViewModel keeps with "remember me".
        storage.Save("remember_me", "True");
        // persist: true writes the token to storage, where the next start reads it.
        new TokenService(storage, new SessionGate()).SetAccessToken(result.AccessToken, persist: true);

        // A new gate and TokenService over the same storage stand for a restart. The gate is
        // already open because a stored token was found.
        var gate = new SessionGate();
        var nextStart = NewAuth(factory.CreateClient(), new TokenService(storage, gate), storage);

        Assert.True(gate.IsOpen);
        Assert.True(await nextStart.ValidateTokenAsync());
    }

    [Fact]
    public async Task Offline_the_stored_ticket_signs_in_only_while_the_served_key_verifies_it()
    {
        var storage = new MemoryStorage();
        var tokens = new TokenService(storage, new SessionGate());
        var result = await NewAuth(factory.CreateClient(), tokens, storage).LoginAsync(ServerFactory.AdminEmail, ServerFactory.AdminPassword);
        tokens.SetAccessToken(result!.AccessToken, persist: true);
        // Every request through this client throws, so validation can only succeed through the
        // offline ticket.
        var unreachable = new HttpClient(new UnreachableServer()) { BaseAddress = factory.Server.BaseAddress };

        storage.Save("remember_me", "True");
        // Two starts in a row check that an offline sign-in leaves the ticket usable.
        for (var start = 0; start < 2; start++)
        {
            // Each start as LoginViewModel runs it: the remembered token handed to AuthService, then checked.
            var auth = NewAuth(unreachable, new TokenService(storage, new SessionGate()), storage);
            auth.SetAccessToken(storage.Retrieve("access_token")!);
            Assert.True(await auth.ValidateTokenAsync());
        }

        var ticket = storage.Retrieve("offline_ticket")!;
        // The last four characters are replaced with a value that always differs from them, so the
        // signature no longer verifies.
        storage.Save("offline_ticket", ticket[..^4] + (ticket.EndsWith("AAAA") ? "BBBB" : "AAAA"));
        Assert.False(await NewAuth(unreachable, new TokenService(storage, new SessionGate()), storage).ValidateTokenAsync());
    }

    [Fact]
    public async Task A_rejected_token_ends_the_session_but_a_rejected_password_does_not()
    {
        var storage = new MemoryStorage();
        // A stored token the server rejects, used to check which 401 closes the session.
        storage.Save("access_token", "not-a-token");
        var gate = new SessionGate();
        var ended = false;
        gate.SessionClosed += () => ended = true;
        var client = AuthenticatedClient(new TokenService(storage, gate), gate);

        // A 401 from the login endpoint leaves the session open.
        var login = await client.PostAsJsonAsync("api/auth/login", new { email = ServerFactory.AdminEmail, password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        Assert.True(gate.IsOpen);

        // A 401 on an authenticated request raises SessionClosed and closes the gate.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/auth/me")).StatusCode);
        Assert.True(ended);
        Assert.False(gate.IsOpen);
    }

    [Fact]
    public async Task The_licence_status_read_after_sign_in_keeps_the_drive_unlicensed()
    {
        var storage = new MemoryStorage();
        var gate = new SessionGate();
        var tokens = new TokenService(storage, gate);
        await NewAuth(factory.CreateClient(), tokens, storage).LoginAsync(ServerFactory.AdminEmail, ServerFactory.AdminPassword);
        var store = new LicenseStatusStore();

        await store.RefreshAsync(new LicenseApiClient(AuthenticatedClient(tokens, gate), NullLogger<LicenseApiClient>.Instance));

        // A status is read, yet the business API stays off and the Vfs module absent.
        Assert.NotNull(store.Current);
        Assert.False(store.IsBusinessApiAllowed);
        Assert.False(store.HasModule(LicenseModule.Vfs));
    }

    [Fact]
    public void Deep_links_in_a_message_are_found_and_parsed()
    {
        var taskId = Guid.NewGuid();
        var fileId = Guid.NewGuid();
        // The task title travels in the link and parses back unchanged. A file link carries its
        // name in the query.
        var taskUrl = BrameLorDeepLinkHelper.BuildTaskUrl("https://m.example/app/", taskId, "Смета");
        var text = $"см. {taskUrl} и https://m.example/app/files/{fileId}?name=plan.dwg";

        var matches = BrameLorDeepLinkHelper.FindMatches(text).ToList();

        Assert.Equal(2, matches.Count);
        Assert.Equal((taskId, "Смета"), (matches[0].TaskId!.Value, matches[0].TaskTitle));
        Assert.Equal((fileId, "plan.dwg"), (matches[1].FileId!.Value, matches[1].FileName));
        // A relative link parses with its optional file id; "mytasks" is not a task link.
        Assert.True(BrameLorDeepLinkHelper.TryParse($"tasks/{taskId}?file={fileId}", out var parsedTask, out var parsedFile));
        Assert.Equal((taskId, fileId), (parsedTask, parsedFile!.Value));
        Assert.False(BrameLorDeepLinkHelper.TryParse($"mytasks/{taskId}", out _, out _));
    }

    [Fact]
    public void User_settings_win_over_the_shipped_ones_and_new_keys_are_added()
    {
        var folder = Directory.CreateTempSubdirectory("bramelor_config_").FullName;
        var shipped = Path.Combine(folder, "appsettings.json");
        var user = Path.Combine(folder, "user", "appsettings.user.json");
        File.WriteAllText(shipped, """{"ApiSettings":{"BaseUrl":"http://localhost:4454","KnownServers":[]},"Ui":{"Window":{"Width":1280}}}""");

        // With no user file yet, the shipped file is copied verbatim and the "user" folder is
        // created.
        ConfigMergeService.EnsureUserConfig(shipped, user);
        Assert.Equal(File.ReadAllText(shipped), File.ReadAllText(user));

        // The user file now overrides only BaseUrl. The merge keeps that value and adds the keys
        // it lacks from the shipped file.
        File.WriteAllText(user, """{"ApiSettings":{"BaseUrl":"http://server:4454"}}""");
        ConfigMergeService.EnsureUserConfig(shipped, user);
        var merged = JsonNode.Parse(File.ReadAllText(user))!;

        Assert.Equal("http://server:4454", (string?)merged["ApiSettings"]!["BaseUrl"]);
        Assert.NotNull(merged["ApiSettings"]!["KnownServers"]);
        Assert.Equal(1280, (int)merged["Ui"]!["Window"]!["Width"]!);
    }

    /// <summary>
    /// The configuration is empty, so AuthService gets no settings from it.
    /// </summary>
    private static AuthService NewAuth(HttpClient client, ITokenService tokens, ISecureStorageService storage) =>
        new(client, tokens, storage, new Identity(), new Identity(), new ConfigurationBuilder().Build());

    private HttpClient AuthenticatedClient(ITokenService tokens, ISessionGate gate) =>
        new(new AuthenticationDelegatingHandler(tokens, new Identity(), gate) { InnerHandler = factory.Server.CreateHandler() })
        {
            BaseAddress = factory.Server.BaseAddress
        };

    private sealed class MemoryStorage : ISecureStorageService
    {
        private readonly Dictionary<string, string> _values = new();
        public void Save(string key, string value) => _values[key] = value;
        /// <summary>
        /// A missing key gives null, which the tests read as nothing stored.
        /// </summary>
        public string? Retrieve(string key) => _values.GetValueOrDefault(key);
        public void Delete(string key) => _values.Remove(key);
        public void ClearAll() => _values.Clear();
    }

    private sealed class Identity : IClientIdentityService, IMachineIdentifier
    {
        /// <summary>
        /// Static, so every Identity reports the same client instance.
        /// </summary>
        private static readonly Guid InstanceId = Guid.NewGuid();
        public Guid GetClientInstanceId() => InstanceId;
        public string GetHostname() => "test-host";
        public string TryGetMachineId() => GetMachineId();
        public string GetMachineId() => "test-machine";
        public string GetOSVersion() => "test";
        public string GetClientVersion() => "1.0.0";
    }

    private sealed class UnreachableServer : HttpMessageHandler
    {
        /// <summary>
        /// Throws on every request, as if the server could not be reached.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("server unreachable");
    }
}
