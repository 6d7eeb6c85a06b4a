namespace BrameLor.Wpf.Services;

/// <summary>
/// Simple abstraction over OS-level secure storage.
/// </summary>
public interface ISecureStorageService
{
    /// <summary>
    /// Retrieve returns null for a missing key.
    /// </summary>
    void Save(string key, string value);
    string? Retrieve(string key);
    void Delete(string key);
    void ClearAll();
}
