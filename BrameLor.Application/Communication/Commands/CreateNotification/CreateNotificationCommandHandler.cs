/*
 * Creates an in-app notification for a user, honouring that user's subscription setting for the
 * notification type. The recipient must exist; otherwise a warning is logged and an exception is
 * thrown. A subscription row with InAppEnabled false suppresses storage, while having no row at
 * all counts as enabled. In both outcomes the caller receives a NotificationDto.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.CreateNotification;

/// <summary>
/// Обработчик команды создания уведомления.
/// </summary>
public class CreateNotificationCommandHandler : IRequestHandler<CreateNotificationCommand, NotificationDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateNotificationCommandHandler> _logger;

    public CreateNotificationCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateNotificationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<NotificationDto> Handle(CreateNotificationCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "🔔 Создание уведомления для пользователя {UserId}, тип: {Type}",
            request.UserId, request.Type);

        // 1. Проверяем существование пользователя
        var userExists = await _context.Users
            .AnyAsync(u => u.Id == request.UserId, cancellationToken);

        // A missing recipient raises a base Exception carrying the user ID in its message.
        if (!userExists)
        {
            _logger.LogWarning("⚠️ Пользователь {UserId} не найден, уведомление не создано", request.UserId);
            throw new Exception($"Пользователь {request.UserId} не найден");
        }

        // 2. Проверяем подписку пользователя на этот тип уведомлений
        var subscription = await _context.UserSubscriptions
            .FirstOrDefaultAsync(s => s.UserId == request.UserId && s.NotificationType == request.Type, cancellationToken);

        // The lookup matches UserId and Type exactly; only an explicit opt-out skips creation, so
        // a user with no subscription row still gets the notification.
        if (subscription != null && !subscription.InAppEnabled)
        {
            // The returned DTO echoes the request fields with a fresh UTC timestamp and is not
            // saved to the database.
            _logger.LogInformation(
                "ℹ️ Пользователь {UserId} отключил уведомления типа {Type}, пропускаем",
                request.UserId, request.Type);

            // Возвращаем "пустой" DTO, так как уведомление не создаётся
            return new NotificationDto
            {
                Id = Guid.Empty,
                UserId = request.UserId,
                Type = request.Type,
                Message = request.Message,
                EntityType = request.EntityType,
                EntityId = request.EntityId,
                IsRead = false,
                CreatedAt = DateTime.UtcNow
            };
        }

        // 3. Создаем уведомление в БД
        var notification = new Notification
        {
            UserId = request.UserId,
            Type = request.Type,
            Message = request.Message,
            EntityType = request.EntityType,
            EntityId = request.EntityId,
            IsRead = false,
            CreatedAt = DateTime.UtcNow
        };

        // Saving comes before logging and mapping, so both read the entity after persistence,
        // including its Id.
        _context.Notifications.Add(notification);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "✅ Уведомление {NotificationId} создано для пользователя {UserId}",
            notification.Id, request.UserId);

        // The result is mapped from the saved entity rather than from the request.
        return new NotificationDto
        {
            Id = notification.Id,
            UserId = notification.UserId,
            Type = notification.Type,
            Message = notification.Message,
            EntityType = notification.EntityType,
            EntityId = notification.EntityId,
            IsRead = notification.IsRead,
            CreatedAt = notification.CreatedAt
        };
    }
}
