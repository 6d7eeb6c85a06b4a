using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Queries.GetUnreadNotificationsCount;

/// <summary>
///     Запрос количества непрочитанных уведомлений текущего пользователя
/// </summary>
public record GetUnreadNotificationsCountQuery : IRequest<int>;

/// <summary>
///     Обработчик запроса количества непрочитанных уведомлений
/// </summary>
public class GetUnreadNotificationsCountQueryHandler : IRequestHandler<GetUnreadNotificationsCountQuery, int>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUnreadNotificationsCountQueryHandler> _logger;

    public GetUnreadNotificationsCountQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetUnreadNotificationsCountQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<int> Handle(GetUnreadNotificationsCountQuery request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
                            ?? throw new UnauthorizedAccessException("User not authorized");

        // Counts the caller's own unread notifications, the same rows GetUserNotificationsQuery
        // lists with UnreadOnly.
        var count = await _context.Notifications
            .CountAsync(n => n.UserId == currentUserId && !n.IsRead, cancellationToken);

        _logger.LogInformation("🔔 Непрочитанных уведомлений у пользователя {UserId}: {Count}", currentUserId, count);
        return count;
    }
}
