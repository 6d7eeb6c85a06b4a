using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Service for sending VFS change notifications via SignalR.
/// </summary>
public interface IVFSNotificationService
{
    /// <summary>
    /// Notifies about file lock change.
    /// </summary>
    Task NotifyFileLockChangedAsync(Guid fileId, long userId, string userName, string machineName, bool isLocked, string? filePath = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies when file lock is forcefully acquired.
    /// </summary>
    Task NotifyFileLockForceAcquiredAsync(Guid fileId, long previousUserId, string previousUserName, long newUserId, string newUserName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies about task status change.
    /// </summary>
    Task NotifyTaskStatusChangedAsync(long taskId, string newStatus, long projectId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies about task assignment.
    /// </summary>
    Task NotifyTaskAssignedAsync(long taskId, long assigneeId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies about new comment.
    /// </summary>
    Task NotifyNewCommentAddedAsync(long entityId, string entityType, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies about file cache invalidation.
    /// </summary>
    Task NotifyFileCacheInvalidatedAsync(Guid fileId, string reason, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies about VFS file/folder change (created, updated, moved, or deleted).
    /// </summary>
    /// <param name="senderClientInstanceId">
    /// InstanceId WPF-клиента, инициировавшего изменение (или <c>null</c>, если изменение
    /// пришло от web-фронта / бэкенда). WPF использует его для игнорирования уведомлений
    /// о собственных действиях и сравнения версий сервер/клиент.
    /// </param>
    Task NotifyVFSChangedAsync(string path, string changeType, bool isDirectory, string? oldPath = null, Guid? fileId = null, Guid? senderClientInstanceId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies a user that they were added to a project (so client can refresh project list). Mentions (@) are only for activity/comments, not for member changes.
    /// </summary>
    Task NotifyProjectMemberAddedAsync(
        long userId,
        Guid projectId,
        string projectName,
        string? projectDescription,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Notifies a user that they were removed from a project (so client can refresh project list).
    /// </summary>
    Task NotifyProjectMemberRemovedAsync(
        long userId,
        Guid projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Рассылает полное актуальное состояние задачи участникам проекта через SignalR.
    /// Вызывается после любых изменений подзадач или других полей задачи.
    /// </summary>
    Task NotifyTaskUpdatedAsync(TaskDto task, IEnumerable<long> userIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Файл привязан к задаче или обновлена версия — участникам проекта (realtime).
    /// </summary>
    Task NotifyTaskFileChangedAsync(TaskFileChangedNotificationDto payload, IEnumerable<long> userIds, CancellationToken cancellationToken = default);
}
