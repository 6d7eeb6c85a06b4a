/*
 * Keeps a file-name-to-task lookup cache in step with task file changes and forwards each change
 * to a task update notifier. Remote SignalR task file messages and local attach or detach calls
 * all funnel into ApplyPayload, which patches the cache and then notifies. Local calls build the
 * same payload shape a remote message carries, so both sources take one path. Virtual file system
 * changes go a separate way and drop cached entries for the affected file name instead of patching
 * them.
 */
using System.IO;
using BrameLor.Wpf.Services.SignalR;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Keeps <see cref="IFileNameTaskLookupCache"/> aligned with <c>TaskFileChanged</c> SignalR messages
/// and local attach/detach notifications.
/// </summary>
public class TaskFileLookupCacheSyncService : ITaskFileChangeNotifier
{
    private readonly IFileNameTaskLookupCache _lookupCache;
    private readonly ITaskUpdateNotifier _taskUpdateNotifier;

    public TaskFileLookupCacheSyncService(
        IFileNameTaskLookupCache lookupCache,
        ITaskUpdateNotifier taskUpdateNotifier,
        SignalRService signalRService)
    {
        _lookupCache = lookupCache;
        _taskUpdateNotifier = taskUpdateNotifier;
        // Subscribing in the constructor means that creating the service is enough to wire it to
        // both SignalR message streams.
        signalRService.OnTaskFileChanged += OnTaskFileChangedFromSignalR;
        signalRService.OnVfsChange += OnVfsChange;
    }

    public void NotifyLocalAttach(Guid taskId, Guid projectId, Guid fileId, string fileName, string? taskTitle)
    {
        // Local attaches are stamped with the current UTC time, while local detaches leave
        // AttachedAt unset.
        var payload = new TaskFileChangedClientModel
        {
            TaskId = taskId,
            ProjectId = projectId,
            FileId = fileId,
            FileName = fileName,
            TaskTitle = taskTitle,
            ChangeType = "Attached",
            AttachedAt = DateTime.UtcNow
        };
        ApplyPayload(payload, skipCachePatch: false, isLocal: true);
    }

    public void NotifyLocalDetach(Guid taskId, Guid projectId, Guid fileId, string fileName, string? taskTitle)
    {
        var payload = new TaskFileChangedClientModel
        {
            TaskId = taskId,
            ProjectId = projectId,
            FileId = fileId,
            FileName = fileName,
            TaskTitle = taskTitle,
            ChangeType = "Detached"
        };
        ApplyPayload(payload, skipCachePatch: false, isLocal: true);
    }

    private void OnTaskFileChangedFromSignalR(TaskFileChangedClientModel payload)
    {
        // Remote messages use the default arguments, so the cache is patched exactly as for a
        // local change.
        ApplyPayload(payload);
    }

    /// <summary>
    /// Invalidates the file name lookup cache when the VFS reports a file-system change.
    /// Only file (not directory) changes of type Created, Deleted or Renamed are handled;
    /// other change types are ignored.
    /// </summary>
    private void OnVfsChange(string path, string changeType, bool isDirectory, string? oldPath, Guid? fileId)
    {
        if (isDirectory)
            return;
        if (!string.Equals(changeType, "Created", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(changeType, "Deleted", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(changeType, "Renamed", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Trailing separators are trimmed so that a path such as "docs/report.pdf/" yields
        // "report.pdf" rather than an empty name.
        var normalized = path.TrimEnd('/', '\\');
        var fileName = Path.GetFileName(normalized);
        // A path that is only separators, such as "/", trims to an empty string with no file name,
        // so nothing is invalidated.
        if (string.IsNullOrWhiteSpace(fileName))
            return;

        _lookupCache.InvalidateTasksByFileName(fileName);
    }

    private void ApplyPayload(TaskFileChangedClientModel payload, bool skipCachePatch = false, bool isLocal = false)
    {
        if (!skipCachePatch)
        {
            if (payload.IsAttached)
            {
                // The cache is patched in place rather than reloaded, and a payload with no
                // AttachedAt falls back to the current UTC time.
                _lookupCache.PatchTaskFileAttached(new BrameLor.Application.Tasks.Common.TaskFileMatchDto
                {
                    TaskId = payload.TaskId,
                    ProjectId = payload.ProjectId,
                    FileId = payload.FileId,
                    FileName = payload.FileName,
                    VirtualPath = payload.VirtualPath,
                    TaskTitle = payload.TaskTitle,
                    TaskReadableId = payload.TaskReadableId,
                    AttachedAt = payload.AttachedAt ?? DateTime.UtcNow,
                    ProjectName = payload.ProjectName
                });
            }
            else if (payload.IsDetached)
            {
                // Path.HasExtension tells the cache how to treat the name: "report.pdf" gives true
                // and "Notes" gives false.
                var isFileName = Path.HasExtension(payload.FileName);
                _lookupCache.PatchTaskFileDetached(payload.TaskId, payload.FileName, isFileName);
            }
        }

        // The notifier runs after the cache patch, so listeners see the cache already updated. It
        // also runs for payloads that are neither attached nor detached.
        _taskUpdateNotifier.NotifyTaskFileChanged(payload);
    }
}
