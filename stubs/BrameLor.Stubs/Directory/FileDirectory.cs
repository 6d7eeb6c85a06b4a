// Stand-in for Active Directory, which cannot run here: the directory's accounts come from a JSON
// users file (Directory:UsersFile) instead of LDAP.
using System.Text.Json;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Models;
using Microsoft.Extensions.Configuration;

namespace BrameLor.Stubs.Directory;

/// <summary>
/// Signs directory users in and finds them by Windows account, from the users file. The file is
/// read on every call, so edits apply at once.
/// </summary>
public sealed class FileDirectory : IAdAuthenticationService, IAdUserLookupService
{
    private readonly string _path;

    public FileDirectory(IConfiguration configuration)
    {
        _path = Path.Combine(AppContext.BaseDirectory, configuration["Directory:UsersFile"] ?? "Data/directory-users.json");
    }

    /// <summary>
    /// The user name may be the account ("DOMAIN\\name" or "name") or the e-mail; a wrong password
    /// or an unknown name gives null.
    /// </summary>
    public Task<AdUser?> AuthenticateAsync(string username, string password)
    {
        var entry = Read().FirstOrDefault(e => Matches(e, username) || string.Equals(e.Email, username.Trim(), StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(entry != null && entry.Password == password ? ToAdUser(entry) : null);
    }

    public Task<AdUser?> FindByWindowsIdentityAsync(string windowsIdentityName)
    {
        var entry = Read().FirstOrDefault(e => Matches(e, windowsIdentityName));
        return Task.FromResult(entry != null ? ToAdUser(entry) : null);
    }

    private static bool Matches(DirectoryEntry entry, string account)
    {
        static string Name(string value) => value.Contains('\\') ? value[(value.LastIndexOf('\\') + 1)..] : value;
        return string.Equals(entry.Account.Trim(), account.Trim(), StringComparison.OrdinalIgnoreCase)
            || (!account.Contains('\\') && string.Equals(Name(entry.Account.Trim()), account.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static AdUser ToAdUser(DirectoryEntry entry) =>
        new() { AdGuid = entry.AdGuid, FullName = entry.FullName, Email = entry.Email };

    private List<DirectoryEntry> Read()
    {
        if (!File.Exists(_path))
            return new List<DirectoryEntry>();
        return JsonSerializer.Deserialize<List<DirectoryEntry>>(File.ReadAllText(_path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? new List<DirectoryEntry>();
    }

    private sealed record DirectoryEntry(Guid AdGuid, string Account, string Email, string FullName, string Password);
}
