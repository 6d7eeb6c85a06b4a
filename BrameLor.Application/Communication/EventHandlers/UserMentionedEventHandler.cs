/*
 * Sends the user named in a UserMentionedInMessageEvent one notification giving the mentioner's
 * full name, the chat name and the message preview from the event. An unknown mentioning user ends
 * handling with a warning, and any exception is logged and swallowed.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Events.Communication;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Communication.EventHandlers;

/// <summary>
/// Обработчик события упоминания пользователя в сообщении
/// </summary>
public class UserMentionedEventHandler : INotificationHandler<UserMentionedInMessageEvent>
{
    private readonly ICommunicationNotificationService _notificationService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UserMentionedEventHandler> _logger;

    public UserMentionedEventHandler(
        ICommunicationNotificationService notificationService,
        IApplicationDbContext context,
        ILogger<UserMentionedEventHandler> logger)
    {
        _notificationService = notificationService;
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// A null ChatName is replaced by a fixed fallback word before the call, and the preview is
    /// passed on as received, whereas the comment-mention handler shortens its own.
    /// </summary>
    public async Task Handle(UserMentionedInMessageEvent notification, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "📨 Обработка события UserMentionedInMessageEvent: MessageId={MessageId}, UserId={UserId}",
            notification.MessageId, notification.MentionedUserId);

        try
        {
            // Получаем имя пользователя, который упомянул
            var mentionedByUser = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == notification.MentionedByUserId, cancellationToken);

            // Only the mentioning user is looked up; the mentioned user id goes through from the
            // event unchecked, so a self-mention still produces a notification here.
            if (mentionedByUser == null)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не найден", notification.MentionedByUserId);
                return;
            }

            // Создаем уведомление и отправляем его
            await _notificationService.SendUserMentionedNotificationAsync(
                notification.MessageId,
                notification.ChatId,
                notification.MentionedUserId,
                mentionedByUser.FullName,
                notification.ChatName ?? "чате",
                notification.MessagePreview,
                cancellationToken);

            _logger.LogInformation("✅ Уведомление об упоминании отправлено пользователю {UserId}", notification.MentionedUserId);
        }
        catch (Exception ex)
        {
            // Swallowed so a notification error does not fail the code that published the event.
            _logger.LogError(ex, "❌ Ошибка при обработке UserMentionedInMessageEvent для сообщения {MessageId}", notification.MessageId);
        }
    }
}
