/*
 * Returns one page of the current user's notifications, newest first, as DTOs. The handler takes
 * the user id from the current-user service and throws when there is none. It then builds a single
 * database query filtered to that user, and optionally to unread rows. It applies ordering, Offset
 * and Limit inside that query, and maps the loaded entities to NotificationDto in memory.
 */
using BrameLor.Application.Communication.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Queries.GetUserNotifications;

/// <summary>
///     Запрос для получения уведомлений пользователя
/// </summary>
public record GetUserNotificationsQuery : IRequest<List<NotificationDto>>
{
    /// <summary>
    ///     Только непрочитанные
    /// </summary>
    public bool UnreadOnly { get; init; }

    /// <summary>
    ///     Ограничение количества
    /// </summary>
    public int Limit { get; init; } = 50;

    /// <summary>
    ///     Смещение для пагинации
    /// </summary>
    public int Offset { get; init; }
}

/// <summary>
///     Обработчик запроса получения уведомлений пользователя
/// </summary>
public class GetUserNotificationsQueryHandler : IRequestHandler<GetUserNotificationsQuery, List<NotificationDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUserNotificationsQueryHandler> _logger;

    public GetUserNotificationsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetUserNotificationsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<List<NotificationDto>> Handle(
        GetUserNotificationsQuery request,
        CancellationToken cancellationToken)
    {
        // A null UserId throws UnauthorizedAccessException before logging or querying, so the
        // database is never reached without a user.
        var currentUserId = _currentUserService.UserId
                            ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation(
            "🔔 Получение уведомлений для пользователя {UserId} (unreadOnly: {UnreadOnly}, limit: {Limit})",
            currentUserId, request.UnreadOnly, request.Limit);

        // The user filter is always applied, so callers cannot read another user's notifications
        // through Offset or Limit.
        var query = _context.Notifications
            .Where(n => n.UserId == currentUserId);

        // Adding the filter to the IQueryable keeps it in the same translated query rather than
        // filtering after loading.
        if (request.UnreadOnly) query = query.Where(n => !n.IsRead);

        // Ordering must come before Skip and Take for pages to follow CreatedAt. For example,
        // Offset 50 with the default Limit 50 yields the 51st to 100th newest.
        var notifications = await query
            .OrderByDescending(n => n.CreatedAt)
            .Skip(request.Offset)
            .Take(request.Limit)
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "✅ Найдено {Count} уведомлений для пользователя {UserId}",
            notifications.Count, currentUserId);

        // Mapping runs on the already loaded list, so only the Take-limited rows are projected.
        return notifications.Select(n => new NotificationDto
        {
            Id = n.Id,
            UserId = n.UserId,
            Type = n.Type,
            Message = n.Message,
            EntityType = n.EntityType,
            EntityId = n.EntityId,
            IsRead = n.IsRead,
            CreatedAt = n.CreatedAt
        }).ToList();
    }
}
