using BrameLor.Application.Tasks.Common;
using BrameLor.Application.VFS.Common;
using BrameLor.Wpf.Configuration;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Entries live for TimeTracking:LookupCacheTtlMinutes. A name is looked up as the server compares
/// it: with an extension the whole name, without one the name without extension, ignoring case.
/// Only loaded entries are patched: one made from a single attach would hide the name's other tasks.
/// </summary>
public sealed class FileNameTaskLookupCache : IFileNameTaskLookupCache
{
    private readonly TimeSpan _ttl;
    private readonly object _lock = new();
    private readonly Dictionary<(string Name, bool HasExtension), Entry<TaskFileMatchDto>> _tasksByName = new();
    private readonly Dictionary<(string Name, Guid ProjectId, bool HasExtension), Entry<ProjectFileMatchDto>> _projectFiles = new();

    public FileNameTaskLookupCache(IOptions<TimeTrackingSettings> settings)
    {
        var minutes = settings.Value.LookupCacheTtlMinutes;
        _ttl = TimeSpan.FromMinutes(minutes > 0 ? minutes : TimeTrackingSettings.DefaultLookupCacheTtlMinutes);
    }

    public async Task<IReadOnlyList<TaskFileMatchDto>> GetOrLoadTasksByFileNameAsync(
        string fileName, bool hasExtension, Func<Task<IReadOnlyList<TaskFileMatchDto>>> load)
    {
        var key = (Key(fileName), hasExtension);
        lock (_lock)
        {
            if (_tasksByName.TryGetValue(key, out var cached) && cached.ExpiresAt > DateTime.UtcNow)
                return cached.Items.ToList();
        }

        var loaded = await load();
        lock (_lock)
            _tasksByName[key] = new Entry<TaskFileMatchDto>(loaded.ToList(), DateTime.UtcNow + _ttl);
        return loaded;
    }

    public async Task<IReadOnlyList<ProjectFileMatchDto>> GetOrLoadProjectFileByNameAsync(
        string fileName, Guid projectId, bool hasExtension, Func<Task<IReadOnlyList<ProjectFileMatchDto>>> load)
    {
        var key = (Key(fileName), projectId, hasExtension);
        lock (_lock)
        {
            if (_projectFiles.TryGetValue(key, out var cached) && cached.ExpiresAt > DateTime.UtcNow)
                return cached.Items.ToList();
        }

        var loaded = await load();
        lock (_lock)
            _projectFiles[key] = new Entry<ProjectFileMatchDto>(loaded.ToList(), DateTime.UtcNow + _ttl);
        return loaded;
    }

    public void PatchTaskFileAttached(TaskFileMatchDto match)
    {
        lock (_lock)
        {
            foreach (var entry in EntriesNaming(match.FileName))
            {
                entry.Items.RemoveAll(m => m.TaskId == match.TaskId);
                entry.Items.Insert(0, match);
            }
        }
    }

    public void PatchTaskFileDetached(Guid taskId, string fileName, bool hasExtension)
    {
        lock (_lock)
        {
            foreach (var entry in EntriesNaming(fileName, hasExtension))
                entry.Items.RemoveAll(m => m.TaskId == taskId);
        }
    }

    public void InvalidateTasksByFileName(string fileName)
    {
        lock (_lock)
        {
            foreach (var key in _tasksByName.Keys.Where(k => Names(k, fileName, Path.HasExtension(fileName))).ToList())
                _tasksByName.Remove(key);
        }
    }

    public void InvalidateForProject(Guid projectId)
    {
        lock (_lock)
        {
            foreach (var key in _projectFiles.Keys.Where(k => k.ProjectId == projectId).ToList())
                _projectFiles.Remove(key);
            foreach (var (key, _) in _tasksByName.Where(e => e.Value.Items.Any(m => m.ProjectId == projectId)).ToList())
                _tasksByName.Remove(key);
        }
    }

    private IEnumerable<Entry<TaskFileMatchDto>> EntriesNaming(string fileName, bool hasExtension = true) =>
        _tasksByName.Where(e => Names(e.Key, fileName, hasExtension)).Select(e => e.Value);

    /// <summary>
    /// Whether a lookup under <paramref name="key"/> finds a file called <paramref name="fileName"/>:
    /// a lookup with extension needs the whole name, one without it the name without extension.
    /// </summary>
    private static bool Names((string Name, bool HasExtension) key, string fileName, bool hasExtension)
    {
        var name = Key(fileName);
        if (key.HasExtension)
            return hasExtension && key.Name == name;
        return key.Name == (hasExtension ? Key(Path.GetFileNameWithoutExtension(fileName)) : name);
    }

    private static string Key(string fileName) => fileName.Trim().ToLowerInvariant();

    private sealed record Entry<T>(List<T> Items, DateTime ExpiresAt);
}
