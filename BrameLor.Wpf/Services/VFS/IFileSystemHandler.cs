namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// The drive's file operations against the server, as the rest of the client sees them.
/// </summary>
public interface IFileSystemHandler
{
    event EventHandler<FileOperationEventArgs> FileOperationCompleted;
    event EventHandler<FileDownloadProgressEventArgs> FileDownloadProgress;
    event EventHandler<FileSaveToServerFailedEventArgs> FileSaveToServerFailed;
    event EventHandler<LargeFileTransferEventArgs> LargeFileDownloadStarted;
    event EventHandler<LargeFileTransferEventArgs> LargeFileDownloadCompleted;

    Task<IEnumerable<VirtualFileInfo>> GetDirectoryContentsAsync(string virtualPath);
    bool IsFileCachedLocally(Guid fileId);
    Task<bool> DeleteAsync(string virtualPath, bool recursive = false);
    /// <summary>
    /// Both roots are nullable, so either side of the rename may be passed as null.
    /// </summary>
    Task InvalidateCachesAfterProjectRootRenameAsync(string? oldRootVirtualPath, string? newRootVirtualPath);
    Task UnlockAllServerLocksForCurrentUserAsync();
    /// <summary>
    /// The result may be null as well as empty, and callers should handle both.
    /// </summary>
    Task<List<FilePermissionClientDto>?> GetFilePermissionsAsync(Guid fileId);
    Task<bool> GrantPermissionAsync(Guid fileId, long? targetUserId, int? targetRoleId, string permissionType, string? comment = null);
    /// <summary>
    /// Here permissionType is optional, while GrantPermissionAsync requires it.
    /// </summary>
    Task<bool> RevokePermissionAsync(Guid fileId, long? targetUserId, int? targetRoleId, string? permissionType = null);
}
