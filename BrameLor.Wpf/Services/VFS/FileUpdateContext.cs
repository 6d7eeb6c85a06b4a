namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// What the sync strategy knows of a file about to be sent: its size, extension, priority and
/// whether an older copy is cached to build a delta from.
/// </summary>
public class FileUpdateContext
{
    public long FileSize { get; init; }
    public string FileType { get; init; } = string.Empty;
    public SyncPriority Priority { get; init; }
    public bool HasCachedBase { get; init; }
}
