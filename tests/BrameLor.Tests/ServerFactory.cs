using System.Net.Http.Headers;
using System.Net.Http.Json;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace BrameLor.Tests;

/// <summary>
/// The server as its start joins it, run as Production on a PostgreSQL database made for this
/// run and dropped after it. Tests share one server through the "server" collection.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    public const string AdminEmail = "admin@bramelor.local";
    public const string AdminPassword = "Admin#12345";

    private static readonly string BaseConnection =
        Environment.GetEnvironmentVariable("BRAMELOR_TEST_DB") ?? "Host=localhost;Port=5432;Username=bramelor;Password=bramelor";

    public string ConnectionString { get; } = $"{BaseConnection};Database=bramelor_test_{Guid.NewGuid():N}";

    /// <summary>This run's folder: the 1C data file the tests write, the stored ML models, backups, the update feed, bug reports and the VFS storage.</summary>
    public string TempDirectory { get; } = Directory.CreateTempSubdirectory("bramelor_test_").FullName;

    public string OneCDataFile => Path.Combine(TempDirectory, "onec-data.json");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
        builder.UseSetting("InitialAdmin:Email", AdminEmail);
        builder.UseSetting("InitialAdmin:Password", AdminPassword);
        builder.UseSetting("OneCIntegration:DataFile", OneCDataFile);
        builder.UseSetting("MlModelStorage:RootPath", Path.Combine(TempDirectory, "ml-models"));
        builder.UseSetting("Backups:Path", Path.Combine(TempDirectory, "backups"));
        builder.UseSetting("Updates:FeedPath", Path.Combine(TempDirectory, "updates"));
        builder.UseSetting("BugReports:Path", Path.Combine(TempDirectory, "bug-reports"));
        builder.UseSetting("Storage:RootPath", Path.Combine(TempDirectory, "storage"));
    }

    /// <summary>A client signed in with the given credentials.</summary>
    public async Task<HttpClient> SignInAsync(string email, string password)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { email, password });
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<SignInResult>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result!.AccessToken);
        return client;
    }

    public Task<HttpClient> AdminAsync() => SignInAsync(AdminEmail, AdminPassword);

    /// <summary>
    /// Arranges a further local user straight in the database (the server itself refuses new users
    /// without a licence) and signs them in.
    /// </summary>
    public async Task<(HttpClient Client, long UserId)> NewUserAsync(string? roleName = null)
    {
        var email = $"user{Guid.NewGuid():N}@bramelor.local";
        const string password = "User#12345";
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var user = new User { Email = email, FullName = "Пользователь " + email[..12], UserSource = "local", IsActive = true, IsActivated = true, CreatedAt = DateTime.UtcNow };
            user.PasswordHash = new PasswordHasher<User>().HashPassword(user, password);
            if (roleName != null)
                user.UserRoles.Add(new UserRole { RoleId = (await db.Roles.FirstAsync(r => r.Name == roleName)).Id });
            db.Users.Add(user);
            await db.SaveChangesAsync();
            return (await SignInAsync(email, password), user.Id);
        }
    }

    /// <summary>A hub connection signed in as the given client (long polling through the test server).</summary>
    public async Task<HubConnection> ConnectAsync(string path, HttpClient signedIn, Guid? instanceId = null)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, path), o =>
            {
                o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
                o.AccessTokenProvider = () => Task.FromResult(signedIn.DefaultRequestHeaders.Authorization?.Parameter);
                if (instanceId != null)
                    o.Headers["X-Client-Instance-Id"] = instanceId.Value.ToString();
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }

    /// <summary>Runs work against the server's own database.</summary>
    public async Task<T> DbAsync<T>(Func<ApplicationDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        Directory.Delete(TempDirectory, recursive: true);
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection($"{BaseConnection};Database=postgres");
        await connection.OpenAsync();
        var name = new NpgsqlConnectionStringBuilder(ConnectionString).Database!;
        await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", connection);
        await command.ExecuteNonQueryAsync();
    }

    private sealed record SignInResult(string AccessToken);
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFactory>;
