using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Data;
using BrameLor.WebApi.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Pushes file, lock, project-member and task changes through <c>/hubs/notifications</c>: changes of
/// shared state go to every connection (a VFS change skips the sender's instance), member and task
/// changes to the users named. Each VFS change is also written to the VFS event log (on a context of
/// its own, apart from the caller's unsaved work), from which a reconnecting client replays what it missed.
/// </summary>
public class VFSNotificationService : IVFSNotificationService
{
    private readonly IHubContext<NotificationHub, INotificationClient> _hub;
    private readonly ClientInstanceConnections _instances;
    private readonly DbContextOptions<ApplicationDbContext> _dbOptions;

    public VFSNotificationService(IHubContext<NotificationHub, INotificationClient> hub, ClientInstanceConnections instances, DbContextOptions<ApplicationDbContext> dbOptions)
    {
        _hub = hub;
        _instances = instances;
        _dbOptions = dbOptions;
    }

    /// <summary>
    /// Lock changes go to every connection, the lock holder's own included.
    /// </summary>
    public Task NotifyFileLockChangedAsync(Guid fileId, long userId, string userName, string machineName, bool isLocked, string? filePath = null, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveFileLockChanged(fileId, userId, userName, machineName, isLocked, filePath);

    public Task NotifyFileLockForceAcquiredAsync(Guid fileId, long previousUserId, string previousUserName, long newUserId, string newUserName, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveFileLockForceAcquired(fileId, previousUserId, previousUserName, newUserId, newUserName);

    public Task NotifyTaskStatusChangedAsync(long taskId, string newStatus, long projectId, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveTaskStatusChanged(taskId, newStatus, projectId);

    /// <summary>
    /// Users are addressed by their id as a string. This must match the user identifier the hub
    /// connections carry.
    /// </summary>
    public Task NotifyTaskAssignedAsync(long taskId, long assigneeId, CancellationToken cancellationToken = default) =>
        _hub.Clients.User(assigneeId.ToString()).ReceiveTaskAssigned(taskId, assigneeId);

    public Task NotifyNewCommentAddedAsync(long entityId, string entityType, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveNewCommentAdded(entityId, entityType);

    public Task NotifyFileCacheInvalidatedAsync(Guid fileId, string reason, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveFileCacheInvalidated(fileId, reason);

    public async Task NotifyVFSChangedAsync(string path, string changeType, bool isDirectory, string? oldPath = null, Guid? fileId = null, Guid? senderClientInstanceId = null, CancellationToken cancellationToken = default)
    {
        // The context is separate from the caller's, so this save neither flushes the caller's
        // pending changes nor depends on them. It is disposed before the push.
        await using (var db = new ApplicationDbContext(_dbOptions))
        {
            db.VfsEventLogs.Add(new VfsEventLog { OccurredAt = DateTime.UtcNow, Path = path, ChangeType = changeType, IsDirectory = isDirectory, OldPath = oldPath, FileId = fileId });
            // The log row is saved before the push. If the save throws, nothing is pushed, so
            // every pushed change can also be replayed.
            await db.SaveChangesAsync(cancellationToken);
        }
        // Every connection of the sender's client instance is skipped so it does not apply its own
        // change twice. The user's other instances still receive it.
        var clients = senderClientInstanceId is { } sender
            ? _hub.Clients.AllExcept(_instances.ConnectionsOf(sender))
            : _hub.Clients.All;
        await clients.ReceiveVFSChange(path, changeType, isDirectory, oldPath, fileId);
    }

    public Task NotifyProjectMemberAddedAsync(long userId, Guid projectId, string projectName, string? projectDescription, CancellationToken cancellationToken = default) =>
        _hub.Clients.User(userId.ToString()).OnProjectMemberAdded(projectId, projectName, projectDescription);

    public Task NotifyProjectMemberRemovedAsync(long userId, Guid projectId, CancellationToken cancellationToken = default) =>
        _hub.Clients.User(userId.ToString()).OnProjectMemberRemoved(projectId);

    /// <summary>
    /// Ids are converted to strings to match the hub's user identifiers, and the list is
    /// materialized once.
    /// </summary>
    public Task NotifyTaskUpdatedAsync(TaskDto task, IEnumerable<long> userIds, CancellationToken cancellationToken = default) =>
        _hub.Clients.Users(userIds.Select(id => id.ToString()).ToList()).OnTaskUpdated(task);

    public Task NotifyTaskFileChangedAsync(TaskFileChangedNotificationDto payload, IEnumerable<long> userIds, CancellationToken cancellationToken = default) =>
        _hub.Clients.Users(userIds.Select(id => id.ToString()).ToList()).OnTaskFileChanged(payload);
}
