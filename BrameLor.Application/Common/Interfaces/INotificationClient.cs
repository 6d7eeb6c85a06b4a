namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Strongly-typed SignalR client interface for VFS notifications.
/// Defines methods that clients can receive from the server.
/// </summary>
public interface INotificationClient
{
    /// <summary>
    /// Receives notification about VFS changes (file/folder created, updated, moved, or deleted).
    /// </summary>
    Task ReceiveVFSChange(
        string path,
        string changeType,
        bool isDirectory,
        string? oldPath = null,
        Guid? fileId = null);
    
    /// <summary>
    /// Receives notification about file lock changes.
    /// </summary>
    Task ReceiveFileLockChanged(
        Guid fileId,
        long userId,
        string userName,
        string machineName,
        bool isLocked,
        string? filePath = null);
    
    /// <summary>
    /// Receives notification when file lock is forcefully acquired.
    /// </summary>
    Task ReceiveFileLockForceAcquired(
        Guid fileId,
        long previousUserId,
        string previousUserName,
        long newUserId,
        string newUserName);
    
    /// <summary>
    /// Receives notification when file cache is invalidated.
    /// </summary>
    Task ReceiveFileCacheInvalidated(
        Guid fileId,
        string reason);
    
    /// <summary>
    /// Receives notification about task status change.
    /// </summary>
    Task ReceiveTaskStatusChanged(long taskId, string newStatus, long projectId);
    
    /// <summary>
    /// Receives notification about task assignment.
    /// </summary>
    Task ReceiveTaskAssigned(long taskId, long assigneeId);
    
    /// <summary>
    /// Receives notification about new comment.
    /// </summary>
    Task ReceiveNewCommentAdded(long entityId, string entityType);
    
    /// <summary>
    /// Receives notification about new notification (universal).
    /// </summary>
    Task ReceiveNotification(Communication.Common.NotificationDto notification);
    
    /// <summary>
    /// Receives notification about task assignment (direct event to connection).
    /// </summary>
    Task OnTaskAssigned(Guid taskId, string taskTitle, string assignerName);
    
    /// <summary>
    /// Receives notification about task status change (direct event to connection).
    /// </summary>
    Task OnTaskStatusChanged(Guid taskId, string taskTitle, string oldStatus, string newStatus);
    
    /// <summary>
    /// Получение полного актуального состояния задачи (после изменения подзадач и т.п.).
    /// </summary>
    Task OnTaskUpdated(Tasks.Common.TaskDto task);
    
    /// <summary>
    /// Добавлен / обновлён файл в задаче (VFS), в т.ч. новая версия.
    /// </summary>
    Task OnTaskFileChanged(Tasks.Common.TaskFileChangedNotificationDto payload);
    
    /// <summary>
    /// Receives notification about user mention (direct event to connection).
    /// </summary>
    Task OnUserMentioned(Guid messageId, string chatName, string mentionedByUserName, string messagePreview);
    
    /// <summary>
    /// Receives notification about approaching task deadline (direct event to connection).
    /// </summary>
    Task OnDeadlineApproaching(Guid taskId, string taskTitle, DateTime deadline, double hoursRemaining);
    
    /// <summary>
    /// Notifies user that project list changed (member added or removed). Server pushes to user's connection.
    /// </summary>
    Task OnProjectMemberAdded(Guid projectId, string projectName, string? projectDescription);

    /// <summary>
    /// Notifies user that they were removed from a project (member removed). Server pushes to user's connection.
    /// </summary>
    Task OnProjectMemberRemoved(Guid projectId);

    /// <summary>
    /// Просит конкретный клиент с указанным InstanceId отправить снимок системы (устройства в сети).
    /// </summary>
    Task RequestDeviceOnlineSystemInfo(Guid requestId, Guid targetClientInstanceId);
}
