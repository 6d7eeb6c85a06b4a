/*
 * Links files to tasks: a file opened while a task's interaction window is open is credited to
 * that task, and repeat opens in later windows make the link stronger. BeginInteractionWindow
 * opens or restarts a timed window for a task and records its project. RecordFileActivity credits
 * each open window once per file. TryGetBestMatch returns the strongest link, optionally limited
 * to one project. All state sits in collections guarded by one lock and is reloaded from a
 * per-user JSON file whenever the current user id changes, while writes are debounced onto the
 * thread pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Configuration;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Слабая ассоциация файлов с задачами в контексте активных окон взаимодействия.
/// </summary>
public class TaskWeakFileAssociationTracker : ITaskWeakFileAssociationTracker
{
    /// <summary>
    /// Each ScheduleSave cancels the pending delay of the previous one, so bursts of recordings
    /// closer together than this produce a single write.
    /// </summary>
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Entries older than this are dropped only when a save runs, so they can still match until the
    /// next write.
    /// </summary>
    private static readonly TimeSpan StaleEntryMaxAge = TimeSpan.FromDays(30);

    private readonly IOptions<TimeTrackingSettings> _settings;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<TaskWeakFileAssociationTracker> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Files per task; RecordCore updates the entry FindEntry returns instead of adding a second
    /// one for the same path or name.
    /// </summary>
    private readonly Dictionary<Guid, List<WeakFileAssociationEntry>> _byTask = new();
    /// <summary>
    /// TryGetBestMatch skips tasks missing here, so a task becomes matchable only after
    /// BeginInteractionWindow or a load has stored its project.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _taskProjectIds = new();
    /// <summary>
    /// At most one window per task, because BeginInteractionWindow removes the old window before
    /// adding the new one.
    /// </summary>
    private readonly List<InteractionWindow> _activeWindows = new();

    /// <summary>
    /// Null both before any load and for a signed-out user, so a null user id at construction
    /// matches and nothing is loaded.
    /// </summary>
    private long? _loadedUserId;
    private CancellationTokenSource? _saveCts;

    public TaskWeakFileAssociationTracker(
        IOptions<TimeTrackingSettings> settings,
        ICurrentUserService currentUserService,
        ILogger<TaskWeakFileAssociationTracker> logger)
    {
        _settings = settings;
        _currentUserService = currentUserService;
        _logger = logger;
        // Loads saved links at once so matches work before any window is opened.
        EnsureUserLoaded();
    }

    public void BeginInteractionWindow(Guid taskId, Guid projectId)
    {
        lock (_lock)
        {
            EnsureUserLoaded();
            var minutes = _settings.Value.WeakAssociation.WindowAfterTaskInteractionMinutes;
            // Zero or negative settings fall back to a one-minute window.
            if (minutes <= 0)
                minutes = 1;

            var endsAt = DateTime.UtcNow.AddMinutes(minutes);
            // Restarting a window discards its CreditedFileKeys, so files credited in the earlier
            // window can be credited again.
            _activeWindows.RemoveAll(w => w.TaskId == taskId);
            _activeWindows.Add(new InteractionWindow(taskId, projectId, endsAt));
            _taskProjectIds[taskId] = projectId;
        }
    }

    public void RecordFileActivity(string virtualPath, string fileName, Guid? projectIdHint)
    {
        RecordCore(virtualPath, fileName);
    }

    public WeakFileAssociationMatch? TryGetBestMatch(string fileName, string? virtualPath, Guid? projectIdHint)
    {
        lock (_lock)
        {
            EnsureUserLoaded();
            WeakFileAssociationMatch? best = null;

            // With equal strengths the first task met in dictionary order wins, because only a
            // strictly greater strength replaces best.
            foreach (var (taskId, list) in _byTask)
            {
                var entry = FindEntry(list, fileName, virtualPath);
                if (entry is null)
                    continue;

                if (!_taskProjectIds.TryGetValue(taskId, out var projectId))
                    continue;

                // With no hint, tasks of any project qualify.
                if (projectIdHint.HasValue && projectId != projectIdHint.Value)
                    continue;

                if (best is null || entry.Strength > best.Strength)
                    best = new WeakFileAssociationMatch(taskId, projectId, entry.Strength, entry);
            }

            return best;
        }
    }

    private void RecordCore(string virtualPath, string fileName)
    {
        // Blank names return before the lock is taken, so they credit nothing and schedule no
        // save.
        if (string.IsNullOrWhiteSpace(fileName))
            return;

        lock (_lock)
        {
            EnsureUserLoaded();
            // Windows that have ended are removed first, so a file opened afterwards credits
            // nothing and triggers no save.
            PruneExpiredWindows();

            if (_activeWindows.Count == 0)
                return;

            var increment = _settings.Value.WeakAssociation.StrengthIncrementOnRepeatOpen;
            if (increment <= 0)
                increment = 1;

            var now = DateTime.UtcNow;
            var windowKey = GetWindowFileKey(fileName, virtualPath);

            foreach (var window in _activeWindows)
            {
                // Add returns false for a key already credited, so each file counts at most once
                // per window; opening one file three times in a window adds a single increment.
                if (!window.CreditedFileKeys.Add(windowKey))
                    continue;

                if (!_byTask.TryGetValue(window.TaskId, out var list))
                {
                    list = new List<WeakFileAssociationEntry>();
                    _byTask[window.TaskId] = list;
                }

                var existing = FindEntry(list, fileName, virtualPath);
                if (existing is not null)
                {
                    var idx = list.IndexOf(existing);
                    // Records are immutable, so the entry is replaced by a copy; a null path keeps
                    // the stored one. With increment 2, strength 1 becomes 3.
                    list[idx] = existing with
                    {
                        Strength = existing.Strength + increment,
                        LastOpenedAt = now,
                        VirtualPath = virtualPath ?? existing.VirtualPath
                    };
                }
                else
                {
                    // New links start at strength 1 whatever the increment setting is.
                    list.Add(new WeakFileAssociationEntry(virtualPath, fileName, 1, now));
                }
            }

            ScheduleSave();
        }
    }

    private static string GetWindowFileKey(string fileName, string? virtualPath)
    {
        return string.IsNullOrWhiteSpace(virtualPath) ? fileName : virtualPath;
    }

    /// <summary>
    /// The path match wins; otherwise a case-insensitive name match is used, so one file name under
    /// a new path updates the old entry and RecordCore then stores the new path.
    /// </summary>
    private static WeakFileAssociationEntry? FindEntry(List<WeakFileAssociationEntry> list, string fileName, string? virtualPath)
    {
        if (!string.IsNullOrWhiteSpace(virtualPath))
        {
            var byPath = list.FirstOrDefault(e => e.VirtualPath is not null &&
                string.Equals(e.VirtualPath, virtualPath, StringComparison.OrdinalIgnoreCase));
            if (byPath is not null)
                return byPath;
        }

        return list.FirstOrDefault(e =>
            string.Equals(e.FileName, fileName, StringComparison.OrdinalIgnoreCase));
    }

    private void PruneExpiredWindows()
    {
        var now = DateTime.UtcNow;
        // A window ending exactly now already counts as expired.
        _activeWindows.RemoveAll(w => w.EndsAt <= now);
    }

    private void EnsureUserLoaded()
    {
        var userId = _currentUserService.UserId;
        if (userId == _loadedUserId)
            return;

        // Any change of user, including sign-in and sign-out, clears all in-memory state, open
        // windows included, before the new user's file is read.
        _byTask.Clear();
        _taskProjectIds.Clear();
        _activeWindows.Clear();
        _loadedUserId = userId;

        if (userId is null)
            return;

        try
        {
            var path = GetStoragePath(userId.Value);
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            var dto = JsonSerializer.Deserialize<WeakFilesPersisted>(json);
            if (dto?.ByTask is null)
                return;

            foreach (var kv in dto.ByTask)
            {
                // Task ids are stored as strings; keys that do not parse as GUIDs are skipped.
                if (Guid.TryParse(kv.Key, out var taskId))
                    _byTask[taskId] = kv.Value;
            }

            if (dto.TaskProjectIds is not null)
            {
                foreach (var kv in dto.TaskProjectIds)
                {
                    if (Guid.TryParse(kv.Key, out var taskId))
                        _taskProjectIds[taskId] = kv.Value;
                }
            }
        }
        catch (Exception ex)
        {
            // Read or parse failures are only logged; the user starts with no links, and the next
            // save overwrites the file with the in-memory state.
            _logger.LogDebug(ex, "Не удалось загрузить weak-files для user {UserId}", userId);
        }
    }

    private void ScheduleSave()
    {
        // Cancelling aborts the previous Task.Delay; recordings at 0, 300 and 600 ms give a single
        // write about 1000 ms after the first.
        _saveCts?.Cancel();
        _saveCts = new CancellationTokenSource();
        var token = _saveCts.Token;

        // The task is not awaited; cancellation from the delay is swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SaveDebounce, token);
                SaveToDisk();
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private void SaveToDisk()
    {
        // Runs on a pool thread, so it takes the same lock as the public methods before pruning
        // and reading the lists.
        lock (_lock)
        {
            // The file written belongs to the user whose state is held in memory.
            var userId = _loadedUserId;
            if (userId is null)
                return;

            try
            {
                // Pruning changes the in-memory lists too, so stale entries stop matching once a
                // save runs; tasks whose lists become empty stay as keys.
                var cutoff = DateTime.UtcNow - StaleEntryMaxAge;
                foreach (var list in _byTask.Values)
                    list.RemoveAll(e => e.LastOpenedAt < cutoff);

                var dto = new WeakFilesPersisted
                {
                    ByTask = _byTask.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
                    TaskProjectIds = _taskProjectIds.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)
                };

                var path = GetStoragePath(userId.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
                // The whole file is rewritten on each save.
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ошибка сохранения weak-files");
            }
        }
    }

    /// <summary>
    /// One file per user id under the local application data folder.
    /// </summary>
    private static string GetStoragePath(long userId)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameLor",
            "TimeTracking");
        return Path.Combine(dir, $"task-weak-files-{userId}.json");
    }

    /// <summary>
    /// Not part of the saved data, so open windows do not survive a change of user.
    /// </summary>
    private sealed class InteractionWindow
    {
        public InteractionWindow(Guid taskId, Guid projectId, DateTime endsAt)
        {
            TaskId = taskId;
            ProjectId = projectId;
            EndsAt = endsAt;
        }

        public Guid TaskId { get; }
        public Guid ProjectId { get; }
        public DateTime EndsAt { get; }
        /// <summary>
        /// Case-insensitive, like the comparisons in FindEntry.
        /// </summary>
        public HashSet<string> CreditedFileKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class WeakFilesPersisted
    {
        public Dictionary<string, List<WeakFileAssociationEntry>> ByTask { get; set; } = new();
        /// <summary>
        /// Nullable, so a file without this section still loads its task lists.
        /// </summary>
        public Dictionary<string, Guid>? TaskProjectIds { get; set; }
    }
}
