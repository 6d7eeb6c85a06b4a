using BrameLor.Application.VFS.Common.Interfaces;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// The drive's file, metadata and folder-listing caches over memory, local disk and network.
/// </summary>
public interface IHierarchicalCacheService
{
    /// <summary>
    /// Content is stored under a version id, while the invalidation methods below take a file id.
    /// </summary>
    Task SetFileAsync(Guid fileVersionId, byte[] content, DateTime serverLastModified, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default);
    /// <summary>
    /// The server's last-modified time is supplied for validation. A null result must be handled as
    /// a miss.
    /// </summary>
    Task<byte[]?> GetFileWithValidationAsync(Guid fileVersionId, DateTime serverLastModified, CancellationToken cancellationToken = default);
    /// <summary>
    /// This method and the next return older local bytes to serve as a delta base, one for download
    /// and one for upload.
    /// </summary>
    Task<byte[]?> GetStaleFileForDeltaAsync(Guid fileId, CancellationToken cancellationToken = default);
    Task<byte[]?> GetLocalFileForUploadDeltaAsync(Guid fileId, CancellationToken cancellationToken = default);
    bool IsFileCachedLocally(Guid fileId);

    /// <summary>
    /// Metadata and listings are keyed by virtual path and, like file content, are looked up with
    /// the server timestamp.
    /// </summary>
    Task<VirtualFileInfo?> GetMetadataAsync(string virtualPath, DateTime serverLastModified, CancellationToken cancellationToken = default);
    Task SetMetadataAsync(string virtualPath, VirtualFileInfo metadata, DateTime serverLastModified, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default);
    Task<IEnumerable<VirtualFileInfo>?> GetDirectoryContentsAsync(string virtualPath, DateTime serverLastModified, CancellationToken cancellationToken = default);
    Task SetDirectoryContentsAsync(string virtualPath, IEnumerable<VirtualFileInfo> contents, DateTime serverLastModified, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default);

    Task InvalidateFileAsync(Guid fileId, CancellationToken cancellationToken = default);
    Task InvalidateFileFromServerAsync(Guid fileId, CancellationToken cancellationToken = default);
    Task InvalidateFileAndMetadataAsync(Guid fileId, string virtualPath, CancellationToken cancellationToken = default);
    Task InvalidateMetadataAsync(string virtualPath, CancellationToken cancellationToken = default);
    Task InvalidateDirectoryContentsAsync(string virtualPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes several folder paths at once and, unlike the other invalidations, no cancellation
    /// token.
    /// </summary>
    Task InvalidateFolderPathPrefixesAsync(params string[] folderPaths);
    Task ClearAllAsync(CancellationToken cancellationToken = default);

    Task<CacheStatistics> GetCacheStatisticsAsync(CancellationToken cancellationToken = default);
    Task<(int MetadataEntries, int DirectoryListings)> GetFileMetadataCacheStatsAsync();
}
