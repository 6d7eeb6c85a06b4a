/*
 * Builds an id-to-name map of all task statuses and keeps it in IMemoryCache under a fixed key for
 * 15 minutes. Within that window, callers reuse the cached map and hit no database. On a miss,
 * every status row is loaded and the map is built and stored. TaskStatusNameMap also keeps a
 * reverse, case-insensitive index from name to id.
 */
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

/// <summary>Кэшируемый справочник статусов задач (in-memory).</summary>
public sealed class TaskStatusLookup : ITaskStatusLookup
{
    private const string CacheKey = "TaskStatusLookup:Map";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(15);

    private readonly IApplicationDbContext _context;
    private readonly IMemoryCache _cache;

    public TaskStatusLookup(IApplicationDbContext context, IMemoryCache cache)
    {
        _context = context;
        _cache = cache;
    }

    public async Task<TaskStatusNameMap> GetMapAsync(CancellationToken cancellationToken = default)
    {
        // The null test skips a null value stored under the key and forces a reload.
        if (_cache.TryGetValue(CacheKey, out TaskStatusNameMap? cached) && cached is not null)
        {
            return cached;
        }

        var rows = await _context.TaskStatuses
            .AsNoTracking()
            .Select(s => new { s.Id, s.Name })
            .ToListAsync(cancellationToken);

        var map = new TaskStatusNameMap(rows.ToDictionary(r => r.Id, r => r.Name));
        // Size = 1 is required when the shared cache has a SizeLimit; otherwise Set throws.
        _cache.Set(
            CacheKey,
            map,
            new MemoryCacheEntryOptions { Size = 1, AbsoluteExpirationRelativeToNow = CacheTtl });
        return map;
    }
}

/// <summary>Справочник id ↔ имя статуса задачи.</summary>
public sealed class TaskStatusNameMap
{
    private readonly Dictionary<long, string> _byId;
    private readonly Dictionary<string, long> _byName;

    public TaskStatusNameMap(Dictionary<long, string> byId)
    {
        _byId = byId;
        // Names are grouped case-insensitively, and the smallest id wins. For example, {3:"Done",
        // 7:"DONE"} maps "done" to 3.
        _byName = byId
            .GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Min(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown id returns null rather than throwing.
    /// </summary>
    public string? GetValueOrDefault(long id) => _byId.TryGetValue(id, out var v) ? v : null;

    public bool TryGetValueByName(string name, out long id) => _byName.TryGetValue(name, out id);
}
