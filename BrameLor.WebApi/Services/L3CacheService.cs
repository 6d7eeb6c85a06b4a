using System.Collections.Concurrent;
using System.Text.Json;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Shared;
using Microsoft.Extensions.Caching.Memory;

namespace BrameLor.WebApi.Services;

/// <summary>
/// The server's in-process cache of file contents, file metadata and directory listings, limited
/// to L3Cache:SizeLimitMB. An entry's size is its byte count (objects: their JSON). Each entry may
/// belong to a file or folder id, so that all entries of one file or folder can be dropped;
/// listings are keyed "dircontents:path:{lowercase path without leading /}:project:…", one entry for
/// each project, filter and sort of that path, and a path's invalidation drops all of them.
/// </summary>
public sealed class L3CacheService : IL3CacheService, IDisposable
{
    private const string DirectoryPrefix = "dircontents:path:";

    private readonly MemoryCache _cache;
    private readonly long _limitBytes;
    private readonly ConcurrentDictionary<string, (Guid Owner, object Value)> _owners = new();

    public L3CacheService(IConfiguration configuration)
    {
        _limitBytes = configuration.GetValue("L3Cache:SizeLimitMB", 256L) * 1024 * 1024;
        _cache = new MemoryCache(new MemoryCacheOptions { SizeLimit = _limitBytes, TrackStatistics = true });
    }

    public Task<byte[]?> GetFileAsync(string cacheKey, CancellationToken cancellationToken = default) =>
        Task.FromResult(_cache.Get<byte[]>(cacheKey));

    public Task SetFileAsync(string cacheKey, byte[] content, Guid fileId, CancellationToken cancellationToken = default) =>
        Set(cacheKey, content, content.LongLength, fileId);

    public Task<T?> GetObjectAsync<T>(string cacheKey, CancellationToken cancellationToken = default) where T : class =>
        Task.FromResult(_cache.Get(cacheKey) as T);

    public Task SetObjectAsync<T>(string cacheKey, T obj, Guid fileId, CancellationToken cancellationToken = default) where T : class =>
        Set(cacheKey, obj, JsonSerializer.SerializeToUtf8Bytes(obj).LongLength, fileId);

    public Task<T?> GetDirectoryTreeAsync<T>(string cacheKey, CancellationToken cancellationToken = default) where T : class =>
        Task.FromResult(_cache.Get(cacheKey) as T);

    public Task SetDirectoryTreeAsync<T>(string cacheKey, T obj, Guid? folderId, CancellationToken cancellationToken = default) where T : class =>
        Set(cacheKey, obj, JsonSerializer.SerializeToUtf8Bytes(obj).LongLength, folderId);

    public Task InvalidateFolderAsync(Guid folderId, CancellationToken cancellationToken = default) => RemoveOwned(folderId);

    public Task InvalidateFileAsync(Guid fileId, CancellationToken cancellationToken = default) => RemoveOwned(fileId);

    public Task InvalidateFolderByPathAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        var path = NormalizePath(folderPath);
        foreach (var key in DirectoryKeys().Where(k => KeyPath(k) == path).ToList())
            _cache.Remove(key);
        return Task.CompletedTask;
    }

    public Task InvalidateFolderByPathPrefixAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        var path = NormalizePath(folderPath);
        foreach (var key in DirectoryKeys().ToList())
        {
            var keyPath = KeyPath(key);
            if (path.Length == 0 || keyPath == path || keyPath.StartsWith(path + "/", StringComparison.Ordinal))
                _cache.Remove(key);
        }
        return Task.CompletedTask;
    }

    public Task InvalidateAsync(string cacheKey, CancellationToken cancellationToken = default)
    {
        _cache.Remove(cacheKey);
        return Task.CompletedTask;
    }

    public L3CacheStatistics GetStatistics()
    {
        var statistics = _cache.GetCurrentStatistics();
        var used = statistics?.CurrentEstimatedSize ?? 0;
        return new L3CacheStatistics
        {
            UsedBytes = used,
            LimitBytes = _limitBytes,
            FillPercent = _limitBytes > 0 ? used * 100.0 / _limitBytes : 0,
            EntryCount = statistics?.CurrentEntryCount ?? 0
        };
    }

    public void Dispose() => _cache.Dispose();

    /// <summary>Paths come raw from callers (Path.GetDirectoryName, "\" or "/"): "/A\B/" → "a/b".</summary>
    private static string NormalizePath(string path) => path.Replace('\\', '/').Trim('/').ToLowerInvariant();

    private IEnumerable<string> DirectoryKeys() =>
        _cache.Keys.OfType<string>().Where(k => k.StartsWith(DirectoryPrefix, StringComparison.Ordinal));

    /// <summary>"dircontents:path:a/b:project:…" → "a/b".</summary>
    private static string KeyPath(string key)
    {
        var path = key[DirectoryPrefix.Length..];
        var end = path.IndexOf(":project:", StringComparison.Ordinal);
        return end < 0 ? path : path[..end];
    }

    private Task Set(string key, object value, long size, Guid? owner)
    {
        var options = new MemoryCacheEntryOptions { Size = Math.Max(1, size) };
        if (owner is { } id)
        {
            _owners[key] = (id, value);
            // Only this value's own mapping goes: a newer value set under the key keeps its owner.
            options.RegisterPostEvictionCallback((evictedKey, evictedValue, _, _) =>
                _owners.TryRemove(KeyValuePair.Create((string)evictedKey, (id, evictedValue!))));
        }
        else
            _owners.TryRemove(key, out _);
        _cache.Set(key, value, options);
        return Task.CompletedTask;
    }

    private Task RemoveOwned(Guid owner)
    {
        foreach (var (key, _) in _owners.Where(e => e.Value.Owner == owner).ToList())
            _cache.Remove(key);
        return Task.CompletedTask;
    }
}
