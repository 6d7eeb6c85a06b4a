using System.Collections.Concurrent;
using BrameLor.Domain;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Lightweight snapshot of a project — id, name, description, createdAt only. Used for caching.
/// </summary>
public sealed record ProjectSnapshot(Guid Id, string Name, string Description, DateTime CreatedAt);

/// <summary>
/// In-memory cache for project list, invalidated by TTL or explicit call.
/// </summary>
public interface IProjectSnapshotCache
{
    bool TryGetProject(Guid projectId, out ProjectSnapshot? snapshot);
    bool TryGetProjects(out IReadOnlyList<ProjectSnapshot> projects);
    Task<IReadOnlyList<ProjectSnapshot>> GetOrLoadProjectsAsync(Func<Task<IEnumerable<ProjectModel>>> loader);
    void Invalidate();
    void UpsertProject(ProjectModel project);
    void RemoveProject(Guid projectId);
}

public sealed class ProjectSnapshotCache : IProjectSnapshotCache
{
    /// <summary>
    /// Entries older than this are treated as absent; the default lasts five minutes after the last
    /// load.
    /// </summary>
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _ttl;
    private readonly ConcurrentDictionary<Guid, ProjectSnapshot> _projects = new();
    private readonly object _gate = new();
    private DateTime _lastLoadUtc = DateTime.MinValue;
    private Task<IReadOnlyList<ProjectSnapshot>>? _inFlightLoad;
    private int _generation;

    public ProjectSnapshotCache() : this(DefaultTtl)
    {
    }

    public ProjectSnapshotCache(TimeSpan ttl)
    {
        _ttl = ttl;
    }

    public bool TryGetProject(Guid projectId, out ProjectSnapshot? snapshot)
    {
        snapshot = null;
        if (!IsFresh())
            return false;
        return _projects.TryGetValue(projectId, out snapshot);
    }

    public bool TryGetProjects(out IReadOnlyList<ProjectSnapshot> projects)
    {
        projects = Array.Empty<ProjectSnapshot>();
        if (!IsFresh())
            return false;
        projects = _projects.Values.OrderByDescending(p => p.CreatedAt).ToList();
        // An empty list counts as a miss, so a fresh but empty cache makes the next call go back
        // to the loader.
        return projects.Count > 0;
    }

    public async Task<IReadOnlyList<ProjectSnapshot>> GetOrLoadProjectsAsync(Func<Task<IEnumerable<ProjectModel>>> loader)
    {
        if (TryGetProjects(out var cached))
            return cached;

        Task<IReadOnlyList<ProjectSnapshot>> loadTask;
        lock (_gate)
        {
            // Check again inside the lock, since another caller may have finished loading between
            // the first check and taking the lock.
            if (TryGetProjects(out cached))
                return cached;
            // Callers that arrive while a load is running share its task instead of starting a
            // second call to the loader.
            _inFlightLoad ??= LoadAndCacheAsync(loader, _generation);
            loadTask = _inFlightLoad;
            // A load that finished at once has already run its finally, so its task is dropped
            // here; otherwise it would be served forever.
            if (loadTask.IsCompleted)
                _inFlightLoad = null;
        }

        return await loadTask;
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _lastLoadUtc = DateTime.MinValue;
            _projects.Clear();
            // Dropping the running task makes the next caller start a new load; the dropped load
            // belongs to an older generation and stores nothing when it finishes.
            _inFlightLoad = null;
            _generation++;
        }
    }

    public void UpsertProject(ProjectModel project)
    {
        if (project is null)
            return;

        var snapshot = new ProjectSnapshot(project.Id, project.Name, project.Description ?? string.Empty, project.CreatedAt);
        lock (_gate)
        {
            _projects[snapshot.Id] = snapshot;
            // A write before the first full load leaves the cache stale, so a partial list is
            // never served as complete.
            if (_lastLoadUtc != DateTime.MinValue)
                _lastLoadUtc = DateTime.UtcNow;
        }
    }

    public void RemoveProject(Guid projectId)
    {
        lock (_gate)
        {
            _projects.TryRemove(projectId, out _);
        }
    }

    private bool IsFresh()
    {
        if (_lastLoadUtc == DateTime.MinValue)
            return false;
        // The difference is compared with the TTL; with a five-minute TTL, a load at 10:00 is
        // still served at 10:05 and missed after that.
        return (DateTime.UtcNow - _lastLoadUtc) <= _ttl;
    }

    private async Task<IReadOnlyList<ProjectSnapshot>> LoadAndCacheAsync(Func<Task<IEnumerable<ProjectModel>>> loader, int generation)
    {
        try
        {
            var projects = await loader();
            var snapshots = (projects ?? Array.Empty<ProjectModel>())
                .Select(p => new ProjectSnapshot(p.Id, p.Name, p.Description ?? string.Empty, p.CreatedAt))
                .ToList();
            lock (_gate)
            {
                if (generation == _generation)
                {
                    _projects.Clear();
                    foreach (var snapshot in snapshots)
                        _projects[snapshot.Id] = snapshot;
                    _lastLoadUtc = DateTime.UtcNow;
                }
            }

            return snapshots.OrderByDescending(p => p.CreatedAt).ToList();
        }
        finally
        {
            // Clearing the task even when the loader throws lets a later call retry instead of
            // waiting on a faulted task; a load an Invalidate dropped leaves the newer task alone.
            lock (_gate)
            {
                if (generation == _generation)
                    _inFlightLoad = null;
            }
        }
    }
}
