using System.Security.Cryptography;
using System.Text;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Secure storage through Windows DPAPI (current user): each key is one file under
/// %LOCALAPPDATA%\BrameLor\SecureStorage holding the value encrypted by ProtectedData.
/// </summary>
public class DpapiSecureStorageService : ISecureStorageService
{
    /// <summary>
    /// Protect and Unprotect must receive the same entropy, so changing it makes every saved value
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrameLor.Wpf.SecureStorage");
    private static readonly object Sync = new();
    private readonly string _directory;

    public DpapiSecureStorageService()
    {
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameLor", "SecureStorage");
    }

    public void Save(string key, string value)
    {
        // CurrentUser scope means only the same Windows user can decrypt. Encryption runs outside
        // the lock, which serialises only file access.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        lock (Sync)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllBytes(PathFor(key), encrypted);
        }
    }

    public string? Retrieve(string key)
    {
        byte[] encrypted;
        lock (Sync)
        {
            var path = PathFor(key);
            if (!File.Exists(path))
                return null;
            encrypted = File.ReadAllBytes(path);
        }

        // Unprotect throws when the bytes were protected with other entropy or another user's key.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
    }

    public void Delete(string key)
    {
        lock (Sync)
        {
            // File.Delete does not throw when the file is missing.
            File.Delete(PathFor(key));
        }
    }

    public void ClearAll()
    {
        lock (Sync)
        {
            if (Directory.Exists(_directory))
                Directory.Delete(_directory, recursive: true);
        }
    }

    private string PathFor(string key) => Path.Combine(_directory, key + ".bin");
}
