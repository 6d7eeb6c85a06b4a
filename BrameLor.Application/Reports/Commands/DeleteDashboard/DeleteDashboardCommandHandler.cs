/*
 * Deletes a dashboard, and only its owner may do so. Handle needs a user id, loads the dashboard
 * by id, and throws NotFoundException when no row matches or UnauthorizedAccessException when the
 * caller is not the owner. Only after both checks does it remove and save. The not-found check
 * runs first, so a missing id and someone else's id lead to different exceptions.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Reports.Commands.DeleteDashboard;

public class DeleteDashboardCommandHandler : IRequestHandler<DeleteDashboardCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteDashboardCommandHandler> _logger;

    public DeleteDashboardCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<DeleteDashboardCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteDashboardCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} удаляет дашборд {DashboardId}", currentUserId, request.Id);

        // The dashboard is loaded alone, without Include, because the checks below need only its
        // OwnerId.
        var dashboard = await _context.Dashboards
            .FirstOrDefaultAsync(d => d.Id == request.Id, cancellationToken);

        if (dashboard is null)
        {
            _logger.LogWarning("Дашборд {DashboardId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.Dashboard), request.Id);
        }

        // Only user ids are compared and roles play no part, so a caller with any role who is not
        // the owner is refused.
        if (dashboard.OwnerId != currentUserId)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для удаления дашборда {DashboardId}", 
                currentUserId, request.Id);
            throw new UnauthorizedAccessException("У вас нет прав для удаления этого дашборда");
        }

        // Only the dashboard entity is removed here; its widgets are neither loaded nor handled by
        // this handler.
        _context.Dashboards.Remove(dashboard);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Дашборд {DashboardId} успешно удален пользователем {UserId}", 
            request.Id, currentUserId);

        return Unit.Value;
    }
}
