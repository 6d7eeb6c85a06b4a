using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.WebApi.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Pushes file, lock, project-member and task changes through <c>/hubs/notifications</c>: changes of
/// shared state go to every connection (a VFS change skips the sender's instance), member and task
/// changes to the users named.
/// </summary>
public class VFSNotificationService : IVFSNotificationService
{
    private readonly IHubContext<NotificationHub, INotificationClient> _hub;
    private readonly ClientInstanceConnections _instances;

    public VFSNotificationService(IHubContext<NotificationHub, INotificationClient> hub, ClientInstanceConnections instances)
    {
        _hub = hub;
        _instances = instances;
    }

    public Task NotifyFileLockChangedAsync(Guid fileId, long userId, string userName, string machineName, bool isLocked, string? filePath = null, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveFileLockChanged(fileId, userId, userName, machineName, isLocked, filePath);

    public Task NotifyFileLockForceAcquiredAsync(Guid fileId, long previousUserId, string previousUserName, long newUserId, string newUserName, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveFileLockForceAcquired(fileId, previousUserId, previousUserName, newUserId, newUserName);

    public Task NotifyTaskStatusChangedAsync(long taskId, string newStatus, long projectId, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveTaskStatusChanged(taskId, newStatus, projectId);

    public Task NotifyTaskAssignedAsync(long taskId, long assigneeId, CancellationToken cancellationToken = default) =>
        _hub.Clients.User(assigneeId.ToString()).ReceiveTaskAssigned(taskId, assigneeId);

    public Task NotifyNewCommentAddedAsync(long entityId, string entityType, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveNewCommentAdded(entityId, entityType);

    public Task NotifyFileCacheInvalidatedAsync(Guid fileId, string reason, CancellationToken cancellationToken = default) =>
        _hub.Clients.All.ReceiveFileCacheInvalidated(fileId, reason);

    public Task NotifyVFSChangedAsync(string path, string changeType, bool isDirectory, string? oldPath = null, Guid? fileId = null, Guid? senderClientInstanceId = null, CancellationToken cancellationToken = default)
    {
        var clients = senderClientInstanceId is { } sender
            ? _hub.Clients.AllExcept(_instances.ConnectionsOf(sender))
            : _hub.Clients.All;
        return clients.ReceiveVFSChange(path, changeType, isDirectory, oldPath, fileId);
    }

    public Task NotifyProjectMemberAddedAsync(long userId, Guid projectId, string projectName, string? projectDescription, CancellationToken cancellationToken = default) =>
        _hub.Clients.User(userId.ToString()).OnProjectMemberAdded(projectId, projectName, projectDescription);

    public Task NotifyProjectMemberRemovedAsync(long userId, Guid projectId, CancellationToken cancellationToken = default) =>
        _hub.Clients.User(userId.ToString()).OnProjectMemberRemoved(projectId);

    public Task NotifyTaskUpdatedAsync(TaskDto task, IEnumerable<long> userIds, CancellationToken cancellationToken = default) =>
        _hub.Clients.Users(userIds.Select(id => id.ToString()).ToList()).OnTaskUpdated(task);

    public Task NotifyTaskFileChangedAsync(TaskFileChangedNotificationDto payload, IEnumerable<long> userIds, CancellationToken cancellationToken = default) =>
        _hub.Clients.Users(userIds.Select(id => id.ToString()).ToList()).OnTaskFileChanged(payload);
}
