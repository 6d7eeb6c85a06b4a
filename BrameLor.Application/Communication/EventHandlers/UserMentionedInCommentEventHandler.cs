/*
 * Notifies the user named in a UserMentionedInCommentEvent with the mentioner's full name, a task
 * title and a shortened comment preview. Both the mentioning user and the task must exist; if
 * either lookup returns nothing, it logs a warning and sends nothing. Exceptions are logged, not
 * rethrown.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Events.TaskManagement;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Communication.EventHandlers;

/// <summary>
/// Обработчик события упоминания пользователя в комментарии к задаче
/// </summary>
public class UserMentionedInCommentEventHandler : INotificationHandler<UserMentionedInCommentEvent>
{
    private readonly ICommunicationNotificationService _notificationService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UserMentionedInCommentEventHandler> _logger;

    public UserMentionedInCommentEventHandler(
        ICommunicationNotificationService notificationService,
        IApplicationDbContext context,
        ILogger<UserMentionedInCommentEventHandler> logger)
    {
        _notificationService = notificationService;
        _context = context;
        _logger = logger;
    }

    public async Task Handle(UserMentionedInCommentEvent notification, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "📨 Обработка события UserMentionedInCommentEvent: CommentId={CommentId}, UserId={UserId}, TaskId={TaskId}",
            notification.CommentId, notification.MentionedUserId, notification.TaskId);

        try
        {
            // Получаем имя пользователя, который упомянул
            var mentionedByUser = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == notification.MentionedByUserId, cancellationToken);

            // The mentioner is checked before the task, so a missing user ends handling without
            // querying tasks.
            if (mentionedByUser == null)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не найден", notification.MentionedByUserId);
                return;
            }

            // Получаем информацию о задаче для контекста
            var task = await _context.Tasks
                .FirstOrDefaultAsync(t => t.Id == notification.TaskId, cancellationToken);

            // The task row is required even though its Title is used only when the event has no
            // TaskTitle. After this check a 150-character comment becomes its first 100 characters
            // plus "..." (103 in all), while one of exactly 100 passes unchanged.
            if (task == null)
            {
                _logger.LogWarning("⚠️ Задача {TaskId} не найдена", notification.TaskId);
                return;
            }

            // Превью комментария (первые 100 символов)
            var commentPreview = notification.CommentContent.Length > 100
                ? notification.CommentContent.Substring(0, 100) + "..."
                : notification.CommentContent;

            // Создаем уведомление и отправляем его
            await _notificationService.SendUserMentionedInCommentNotificationAsync(
                notification.CommentId,
                notification.TaskId,
                notification.MentionedUserId,
                mentionedByUser.FullName,
                notification.TaskTitle ?? task.Title,
                commentPreview,
                cancellationToken);

            _logger.LogInformation("✅ Уведомление об упоминании в комментарии отправлено пользователю {UserId}", notification.MentionedUserId);
        }
        catch (Exception ex)
        {
            // Any failure, including a send error, is logged with the comment id and does not
            // reach the publisher.
            _logger.LogError(ex, "❌ Ошибка при обработке UserMentionedInCommentEvent для комментария {CommentId}", notification.CommentId);
        }
    }
}
