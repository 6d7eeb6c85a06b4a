using BrameLor.Domain.Enums;

namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Each method notifies one user, identified by a long id. Tasks, chats, messages, comments and
/// projects are identified by Guids.
/// </summary>
public interface ICommunicationNotificationService
{
    Task SendTaskAssignedNotificationAsync(Guid taskId, long assigneeId, string taskTitle, string assignerName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Old and new statuses are passed as display strings, not status ids.
    /// </summary>
    Task SendTaskStatusChangedNotificationAsync(Guid taskId, long userId, string taskTitle, string oldStatus,
        string newStatus, string changedByUserName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both the message id and its chat id are passed, with the chat name and a short preview of
    /// the text.
    /// </summary>
    Task SendUserMentionedNotificationAsync(Guid messageId, Guid chatId, long userId, string mentionedByUserName,
        string chatName, string messagePreview, CancellationToken cancellationToken = default);

    /// <summary>
    /// The kind selects which reminder this is. The message is optional and may be null.
    /// </summary>
    Task SendDeadlineApproachingNotificationAsync(Guid taskId, long userId, string taskTitle, DateTime deadline,
        TaskDeadlineReminderKind kind, string? message = null, CancellationToken cancellationToken = default);

    Task SendChatMessageNotificationAsync(Guid chatId, long userId, string senderName, string messagePreview,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The comment id and its task id are both required, so the notification can point to the
    /// comment inside the task.
    /// </summary>
    Task SendUserMentionedInCommentNotificationAsync(Guid commentId, Guid taskId, long userId, string mentionedByUserName,
        string taskTitle, string commentPreview, CancellationToken cancellationToken = default);

    // Deployment: о новой версии ПО
    Task SendUpdateAvailableNotificationAsync(long userId, string latestVersion, CancellationToken cancellationToken = default);

    /// <summary>Изменение подзадач (чекбоксы) в задаче — уведомление исполнителю.</summary>
    Task SendTaskChecklistChangedNotificationAsync(Guid taskId, long assigneeId, string taskTitle, string actorName,
        CancellationToken cancellationToken = default);

    /// <summary>Добавлен в проект сотрудником, не администратором компании (инвариант 13).</summary>
    Task SendProjectMemberAddedNotificationAsync(Guid projectId, long userId, string projectName, string addedByUserName,
        CancellationToken cancellationToken = default);

    /// <summary>Новый комментарий к задаче пользователю (в SignalR user-группу, в т.ч. ответ в ветке — только бекенд, вне React фронта комментариев).</summary>
    Task SendTaskCommentAddedNotificationAsync(Guid taskId, long userId, string taskTitle, string authorName, CancellationToken cancellationToken = default);

    /// <summary>В задачу загружен файл (VFS) или обновлена версия — в т.ч. ответ в ветке комментариев.</summary>
    Task SendTaskFileAttachedNotificationAsync(Guid taskId, long userId, string taskTitle, string actorName, string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>Изменено наименование задачи (тема обсуждения в комментариях) — в т.ч. ответ в ветке.</summary>
    Task SendTaskFieldChangedNotificationAsync(Guid taskId, long userId, string taskTitle, string actorName, string fieldLabel,
        CancellationToken cancellationToken = default);
}
