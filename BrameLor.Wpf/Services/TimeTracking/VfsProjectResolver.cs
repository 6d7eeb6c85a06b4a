/*
 * Maps a VFS virtual path to a project id by taking its first path segment as the project folder
 * name and looking it up among project names. The name-to-id map comes from the project service
 * and is cached for ten minutes, with a semaphore so concurrent callers trigger at most one
 * reload.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Wpf.Services.TimeTracking;

public class VfsProjectResolver : IVfsProjectResolver
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    private readonly IProjectService _projectService;
    private System.Collections.Generic.Dictionary<string, Guid>? _nameToId;
    /// <summary>
    /// MinValue forces a load on first use.
    /// </summary>
    private DateTime _cacheExpiry = DateTime.MinValue;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    public VfsProjectResolver(IProjectService projectService)
    {
        _projectService = projectService;
    }

    public Task<Guid?> TryResolveProjectIdFromVirtualPathAsync(string virtualPath)
    {
        return TryResolveProjectIdFromVirtualPathAsync(virtualPath, CancellationToken.None);
    }

    public async Task<Guid?> TryResolveProjectIdFromVirtualPathAsync(string virtualPath, CancellationToken cancellationToken)
    {
        var folderName = ExtractProjectFolderName(virtualPath);
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return null;
        }

        await EnsureCacheAsync(cancellationToken);
        if (_nameToId == null)
        {
            return null;
        }

        if (_nameToId.TryGetValue(folderName, out var exact))
        {
            return exact;
        }

        var pair = _nameToId.FirstOrDefault(kv =>
            string.Equals(kv.Key, folderName, StringComparison.OrdinalIgnoreCase));
        // A default pair has a null key, which means no name matched.
        return pair.Key == null ? null : pair.Value;
    }

    private static string? ExtractProjectFolderName(string virtualPath)
    {
        if (string.IsNullOrWhiteSpace(virtualPath))
        {
            return null;
        }

        // Example: "\Alpha\docs\x.txt" becomes "Alpha/docs/x.txt" and yields "Alpha"; a path of
        // only slashes becomes empty, so the caller returns null.
        var normalized = virtualPath.Replace('\\', '/').Trim('/');
        var idx = normalized.IndexOf('/');
        if (idx >= 0)
        {
            return normalized[..idx];
        }

        return normalized;
    }

    private async Task EnsureCacheAsync(CancellationToken cancellationToken)
    {
        if (_nameToId != null && DateTime.UtcNow < _cacheExpiry)
        {
            return;
        }

        await _loadLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again after acquiring the semaphore because another caller may have
            // refreshed the cache while this one waited.
            if (_nameToId != null && DateTime.UtcNow < _cacheExpiry)
            {
                return;
            }

            var projects = await _projectService.GetProjectsAsync();
            // Blank names are dropped, names equal ignoring case keep the first project's id, and
            // a null result becomes an empty map, so lookups return null until the cache expires.
            _nameToId = projects?
                .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase)
                ?? new System.Collections.Generic.Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            _cacheExpiry = DateTime.UtcNow.Add(CacheTtl);
        }
        finally
        {
            // Released in finally, so a failing project load does not block later callers, and the
            // old map and expiry stay in place.
            _loadLock.Release();
        }
    }
}
