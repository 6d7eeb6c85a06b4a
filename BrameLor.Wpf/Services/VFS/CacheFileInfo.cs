using System;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Metadata of a file held in the local cache.
/// </summary>
public class CacheFileInfo
{
    /// <summary>
    /// Key defaults to an empty string rather than null, so a fresh instance never carries a null
    /// key or file path.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime LastAccessTime { get; set; }
    public DateTime ExpirationTime { get; set; }
    public long AccessCount { get; set; }
    public string FilePath { get; set; } = string.Empty;
}
