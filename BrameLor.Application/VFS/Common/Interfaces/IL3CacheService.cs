/*
 * Declares a cache contract for whole file bytes, typed objects and directory trees, each stored
 * under a string key. Every set call also passes the related file id, or an optional folder id for
 * trees. Entries can be dropped by key, file id, folder id, exact folder path or path prefix.
 * Statistics are read synchronously.
 */
using BrameLor.Domain.Enums;
using BrameLor.Shared;

namespace BrameLor.Application.VFS.Common.Interfaces;

public interface IL3CacheService
{
    Task<byte[]?> GetFileAsync(string cacheKey, CancellationToken cancellationToken = default);
    Task SetFileAsync(string cacheKey, byte[] content, Guid fileId, CancellationToken cancellationToken = default);
    Task<T?> GetObjectAsync<T>(string cacheKey, CancellationToken cancellationToken = default) where T : class;
    Task SetObjectAsync<T>(string cacheKey, T obj, Guid fileId, CancellationToken cancellationToken = default) where T : class;
    Task<T?> GetDirectoryTreeAsync<T>(string cacheKey, CancellationToken cancellationToken = default) where T : class;
    Task SetDirectoryTreeAsync<T>(string cacheKey, T obj, Guid? folderId, CancellationToken cancellationToken = default) where T : class;
    Task InvalidateFolderAsync(Guid folderId, CancellationToken cancellationToken = default);
    Task InvalidateFolderByPathAsync(string folderPath, CancellationToken cancellationToken = default);
    /// <summary>Invalidate all cached directory-tree entries whose path starts with the given prefix (e.g. "/folder" invalidates "/folder" and "/folder/sub").</summary>
    Task InvalidateFolderByPathPrefixAsync(string folderPath, CancellationToken cancellationToken = default);
    Task InvalidateFileAsync(Guid fileId, CancellationToken cancellationToken = default);
    Task InvalidateAsync(string cacheKey, CancellationToken cancellationToken = default);
    L3CacheStatistics GetStatistics();
    /// <summary>Доступно, если реализация поддерживает сжатие/евикцию в рантайме (например, EnhancedSmartCacheService).</summary>
    string? TryApplyRuntimeLimits(long sizeLimitBytes, int compactionPercentage) => null;
    /// <summary>
    /// The default body returns the fixed text "Not supported." without reading any state.
    /// </summary>
    string GetLastApplyError() => "Not supported.";
}
