using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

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

    public GetUnreadNotificationsCountQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// A caller with no user id gets UnauthorizedAccessException rather than a count of 0.
    /// </summary>
    public async Task<int> Handle(GetUnreadNotificationsCountQuery request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
                            ?? throw new UnauthorizedAccessException("User not authorized");

        // The count runs in the database. It covers only the current user's notifications whose
        // IsRead is false.
        return await _context.Notifications
            .CountAsync(n => n.UserId == currentUserId && !n.IsRead, cancellationToken);
    }
}
