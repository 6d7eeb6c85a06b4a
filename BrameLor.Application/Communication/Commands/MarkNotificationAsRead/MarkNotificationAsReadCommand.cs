/*
 * Marks one notification as read for the signed-in user through MediatR. The handler loads the
 * notification by ID and rejects it if it is missing or owned by another user. If it is already
 * read, the handler returns early; otherwise it sets IsRead and saves. A second call for the same
 * notification is harmless: it finds IsRead set and writes nothing.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.MarkNotificationAsRead;

public record MarkNotificationAsReadCommand : IRequest<Unit>
{
    public required Guid NotificationId { get; init; }
}

public class MarkNotificationAsReadCommandHandler : IRequestHandler<MarkNotificationAsReadCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MarkNotificationAsReadCommandHandler> _logger;

    public MarkNotificationAsReadCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<MarkNotificationAsReadCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Throws UnauthorizedAccessException before any query when no user ID is available.
    /// </summary>
    public async Task<Unit> Handle(MarkNotificationAsReadCommand request, CancellationToken cancellationToken)
    {
        // ? ЗАЩИТА: Проверяем авторизацию
        if (!_currentUserService.UserId.HasValue)
        {
            throw new UnauthorizedAccessException("User not authorized");
        }

        var currentUserId = _currentUserService.UserId.Value;

        _logger.LogInformation(
            "🔔 Пользователь {UserId} отмечает уведомление {NotificationId} как прочитанное",
            currentUserId, request.NotificationId);

        // Loaded without an owner filter so that a missing notification and someone else's
        // notification give different errors: NotFoundException here and ForbiddenAccessException
        // just after.
        var notification = await _context.Notifications
            .FirstOrDefaultAsync(n => n.Id == request.NotificationId, cancellationToken);

        if (notification == null)
        {
            _logger.LogWarning("⚠️ Уведомление {NotificationId} не найдено", request.NotificationId);
            throw new NotFoundException(nameof(Notification), request.NotificationId);
        }

        // ? ЗАЩИТА: Проверяем, что уведомление принадлежит текущему пользователю
        if (notification.UserId != currentUserId)
        {
            _logger.LogWarning(
                "⚠️ Попытка доступа к чужому уведомлению {NotificationId} пользователем {UserId}",
                request.NotificationId, currentUserId);
            throw new ForbiddenAccessException();
        }

        // Already read: return Unit without touching the database, so repeated calls cause no
        // writes.
        if (notification.IsRead)
        {
            _logger.LogInformation("ℹ️ Уведомление {NotificationId} уже прочитано", request.NotificationId);
            return Unit.Value;
        }

        // The entity is tracked from the query above, so changing the flag is enough for
        // SaveChangesAsync to write it.
        notification.IsRead = true;
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Уведомление {NotificationId} отмечено как прочитанное", request.NotificationId);
        return Unit.Value;
    }
}
