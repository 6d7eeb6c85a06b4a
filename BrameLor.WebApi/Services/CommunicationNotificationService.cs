using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Commands.CreateNotification;
using BrameLor.Domain.Enums;
using BrameLor.WebApi.Hubs;
using MediatR;
using Microsoft.AspNetCore.SignalR;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Stores each notification as the user's Notification row through <see cref="CreateNotificationCommand"/>
/// (which skips a type the user turned off in UserSubscriptions) and pushes it to that user's
/// connections: <c>ReceiveNotification</c>, and the specific event where the client has one. A chat
/// mention and a deadline go out as their own event only, since the client lists those events itself.
/// </summary>
public class CommunicationNotificationService : ICommunicationNotificationService
{
    private readonly ISender _sender;
    private readonly IHubContext<NotificationHub, INotificationClient> _hub;

    public CommunicationNotificationService(ISender sender, IHubContext<NotificationHub, INotificationClient> hub)
    {
        _sender = sender;
        _hub = hub;
    }

    public async Task SendTaskAssignedNotificationAsync(Guid taskId, long assigneeId, string taskTitle, string assignerName, CancellationToken cancellationToken = default)
    {
        // When the row is stored, ReceiveNotification has already gone out inside StoreAsync, so
        // the client gets that first and then OnTaskAssigned. When the type is turned off, neither
        // is sent.
        if (await StoreAsync(assigneeId, "TaskAssigned", $"{assignerName} назначил вам задачу «{taskTitle}»", "Task", taskId, true, cancellationToken))
            await User(assigneeId).OnTaskAssigned(taskId, taskTitle, assignerName);
    }

    public async Task SendTaskStatusChangedNotificationAsync(Guid taskId, long userId, string taskTitle, string oldStatus, string newStatus, string changedByUserName, CancellationToken cancellationToken = default)
    {
        if (await StoreAsync(userId, "TaskStatusChanged", $"{changedByUserName} изменил статус задачи «{taskTitle}»: {oldStatus} → {newStatus}", "Task", taskId, true, cancellationToken))
            await User(userId).OnTaskStatusChanged(taskId, taskTitle, oldStatus, newStatus);
    }

    public async Task SendUserMentionedNotificationAsync(Guid messageId, Guid chatId, long userId, string mentionedByUserName, string chatName, string messagePreview, CancellationToken cancellationToken = default)
    {
        // Push is false here, so the stored row is not also sent as ReceiveNotification.
        // OnUserMentioned is the only push for a mention.
        if (await StoreAsync(userId, "UserMentioned", $"{mentionedByUserName} упомянул вас в чате '{chatName}': {messagePreview}", "Chat", chatId, false, cancellationToken))
            await User(userId).OnUserMentioned(messageId, chatName, mentionedByUserName, messagePreview);
    }

    public async Task SendDeadlineApproachingNotificationAsync(Guid taskId, long userId, string taskTitle, DateTime deadline, TaskDeadlineReminderKind kind, string? message = null, CancellationToken cancellationToken = default)
    {
        // A caller-supplied message replaces the default text in the stored row only. The pushed
        // event still carries the task title.
        if (await StoreAsync(userId, "DeadlineApproaching", message ?? $"Приближается дедлайн задачи «{taskTitle}»", "Task", taskId, false, cancellationToken))
            await User(userId).OnDeadlineApproaching(taskId, taskTitle, deadline, (deadline.ToUniversalTime() - DateTime.UtcNow).TotalHours);
    }

    /// <summary>
    /// The types from here on have no event of their own, so ReceiveNotification is their only
    /// push.
    /// </summary>
    public Task SendChatMessageNotificationAsync(Guid chatId, long userId, string senderName, string messagePreview, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "ChatMessage", $"{senderName}: {messagePreview}", "Chat", chatId, true, cancellationToken);

    public Task SendUserMentionedInCommentNotificationAsync(Guid commentId, Guid taskId, long userId, string mentionedByUserName, string taskTitle, string commentPreview, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "UserMentionedInComment", $"{mentionedByUserName} упомянул вас в комментарии к задаче «{taskTitle}»: {commentPreview}", "Task", taskId, true, cancellationToken);

    /// <summary>
    /// This notification points at no entity, so EntityType and EntityId are stored as null.
    /// </summary>
    public Task SendUpdateAvailableNotificationAsync(long userId, string latestVersion, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "UpdateAvailable", $"Доступна новая версия {latestVersion}", null, null, true, cancellationToken);

    public Task SendTaskChecklistChangedNotificationAsync(Guid taskId, long assigneeId, string taskTitle, string actorName, CancellationToken cancellationToken = default) =>
        StoreAsync(assigneeId, "TaskChecklistChanged", $"{actorName} изменил подзадачи задачи «{taskTitle}»", "Task", taskId, true, cancellationToken);

    public Task SendProjectMemberAddedNotificationAsync(Guid projectId, long userId, string projectName, string addedByUserName, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "ProjectMemberAdded", $"{addedByUserName} добавил вас в проект «{projectName}»", "Project", projectId, true, cancellationToken);

    public Task SendTaskCommentAddedNotificationAsync(Guid taskId, long userId, string taskTitle, string authorName, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "TaskCommentAdded", $"{authorName} прокомментировал задачу «{taskTitle}»", "Task", taskId, true, cancellationToken);

    public Task SendTaskFileAttachedNotificationAsync(Guid taskId, long userId, string taskTitle, string actorName, string fileName, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "TaskFileAttached", $"{actorName} прикрепил файл «{fileName}» к задаче «{taskTitle}»", "Task", taskId, true, cancellationToken);

    public Task SendTaskFieldChangedNotificationAsync(Guid taskId, long userId, string taskTitle, string actorName, string fieldLabel, CancellationToken cancellationToken = default) =>
        StoreAsync(userId, "TaskFieldChanged", $"{actorName} изменил задачу «{taskTitle}»: {fieldLabel}", "Task", taskId, true, cancellationToken);

    /// <summary>
    /// The user is addressed by the id in decimal text, so every open connection of that user
    /// receives the push.
    /// </summary>
    private INotificationClient User(long userId) => _hub.Clients.User(userId.ToString());

    /// <summary>Stores the row; false when the user turned this type off (nothing is stored or pushed).</summary>
    private async Task<bool> StoreAsync(long userId, string type, string message, string? entityType, Guid? entityId, bool pushNotification, CancellationToken cancellationToken)
    {
        // The row is created before anything is pushed, so the client receives the stored
        // notification together with its Id.
        var notification = await _sender.Send(new CreateNotificationCommand
        {
            UserId = userId,
            Type = type,
            Message = message,
            EntityType = entityType,
            EntityId = entityId
        }, cancellationToken);
        // An empty Id is the command's signal that the type was skipped for this user.
        if (notification.Id == Guid.Empty)
            return false;
        if (pushNotification)
            await User(userId).ReceiveNotification(notification);
        return true;
    }
}
