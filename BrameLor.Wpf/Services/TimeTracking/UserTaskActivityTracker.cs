/*
 * Remembers, per signed-in user and per project, the last task the user interacted with, and keeps
 * that map in a per-user JSON file. Each record call stamps the project's entry with the current
 * UTC time, and opens or edits also start a window on the weak file-association tracker. Every
 * access first runs EnsureUserLoaded under the shared lock, which swaps the in-memory map whenever
 * the current user id changes. Disk writes are debounced, so a burst of records produces one save
 * shortly after the last one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.TimeTracking;

public class UserTaskActivityTracker : IUserTaskActivityTracker
{
    /// <summary>
    /// Wait before a scheduled save runs; each new record within it cancels the pending save and
    /// restarts the wait.
    /// </summary>
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(400);

    private readonly IFileNameTaskLookupCache _lookupCache;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskWeakFileAssociationTracker _weakTracker;

    private readonly object _lock = new();
    /// <summary>
    /// Keyed by project id, holding one snapshot per project, the newest recorded for it; guarded
    /// by _lock.
    /// </summary>
    private readonly Dictionary<Guid, UserTaskActivitySnapshot> _lastByProject = new();
    private long? _loadedUserId;
    private CancellationTokenSource? _saveCts;

    public UserTaskActivityTracker(
        IFileNameTaskLookupCache lookupCache,
        ICurrentUserService currentUserService,
        ITaskWeakFileAssociationTracker weakTracker)
    {
        _lookupCache = lookupCache;
        _currentUserService = currentUserService;
        _weakTracker = weakTracker;
        EnsureUserLoaded();
    }

    public void RecordTaskOpened(Guid taskId, Guid projectId)
    {
        RecordWithWeakWindow(taskId, projectId);
    }

    public void RecordTaskEdited(Guid taskId, Guid projectId)
    {
        RecordWithWeakWindow(taskId, projectId);
    }

    public void RecordLastActiveTask(Guid taskId, Guid projectId)
    {
        Record(taskId, projectId, openWeakWindow: false);
    }

    public UserTaskActivitySnapshot? GetLastTask()
    {
        lock (_lock)
        {
            EnsureUserLoaded();
            // Newest snapshot across all projects; null when the map is empty.
            return _lastByProject.Values.OrderByDescending(s => s.LastInteractionAt).FirstOrDefault();
        }
    }

    public UserTaskActivitySnapshot? GetLastTaskForProject(Guid projectId)
    {
        lock (_lock)
        {
            EnsureUserLoaded();
            return _lastByProject.TryGetValue(projectId, out var snap) ? snap : null;
        }
    }

    private void RecordWithWeakWindow(Guid taskId, Guid projectId)
    {
        Record(taskId, projectId, openWeakWindow: true);
        // Runs after Record has released _lock, so the weak tracker is called outside it.
        _weakTracker.BeginInteractionWindow(taskId, projectId);
    }

    private void Record(Guid taskId, Guid projectId, bool openWeakWindow)
    {
        lock (_lock)
        {
            EnsureUserLoaded();

            // The previously newest snapshot detects a project switch. Example: the last task was
            // in project A and a task in B is now recorded, so A's lookup cache is invalidated
            // before B's entry becomes the newest.
            var current = _lastByProject.Values.OrderByDescending(s => s.LastInteractionAt).FirstOrDefault();
            if (current != null && current.ProjectId != projectId)
            {
                _lookupCache?.InvalidateForProject(current.ProjectId);
            }

            _lastByProject[projectId] = new UserTaskActivitySnapshot(taskId, projectId, DateTime.UtcNow);
            // Scheduled while still holding the lock, so replacing _saveCts is serialized between
            // callers.
            ScheduleSave();
        }
    }

    private void EnsureUserLoaded()
    {
        var uid = _currentUserService.UserId;
        if (uid == _loadedUserId)
        {
            return;
        }

        // Cleared before loading, so a missing, unreadable or malformed file leaves an empty map
        // for the new user.
        _lastByProject.Clear();
        _loadedUserId = uid;
        if (uid == null)
        {
            return;
        }

        try
        {
            var path = GetStoragePath(uid.Value);
            if (!File.Exists(path))
            {
                return;
            }

            var json = File.ReadAllText(path);
            var persisted = JsonSerializer.Deserialize<UserTaskActivityPersisted>(json);
            if (persisted?.LastTasksByProject == null)
            {
                return;
            }

            foreach (var kv in persisted.LastTasksByProject)
            {
                // Keys that are not valid GUIDs and null values are skipped one by one rather than
                // failing the whole load.
                if (Guid.TryParse(kv.Key, out var projectId) && kv.Value != null)
                {
                    _lastByProject[projectId] = kv.Value;
                }
            }
        }
        catch
        {
            // non-fatal — start clean
        }
    }

    private void ScheduleSave()
    {
        _saveCts?.Cancel();
        _saveCts = new CancellationTokenSource();
        var token = _saveCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // A newer ScheduleSave cancels this token during the delay, which throws here and
                // skips this write.
                await Task.Delay(SaveDebounce, token);
                SaveToDisk();
            }
            catch (OperationCanceledException)
            {
                // batched
            }
        }, token);
    }

    private void SaveToDisk()
    {
        var uid = _currentUserService.UserId;
        if (uid == null)
        {
            return;
        }

        lock (_lock)
        {
            try
            {
                // Project ids are stored in string form because the file's keys are strings;
                // EnsureUserLoaded parses them back.
                var persisted = new UserTaskActivityPersisted
                {
                    LastTasksByProject = _lastByProject.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)
                };

                var path = GetStoragePath(uid.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(persisted, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // non-fatal
            }
        }
    }

    private static string GetStoragePath(long userId)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameLor", "TimeTracking");
        // Example: user 42 maps to user-task-activity-42.json under
        // LocalApplicationData\BrameLor\TimeTracking.
        return Path.Combine(dir, $"user-task-activity-{userId}.json");
    }

    private sealed class UserTaskActivityPersisted
    {
        public Dictionary<string, UserTaskActivitySnapshot>? LastTasksByProject { get; set; }
    }
}
