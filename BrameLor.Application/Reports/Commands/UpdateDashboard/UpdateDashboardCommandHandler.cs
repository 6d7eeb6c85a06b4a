/*
 * Renames a dashboard for the signed-in user. Handle gets the caller's id from the current-user
 * service and loads the dashboard by id through the application database context. It rejects the
 * call if the dashboard is missing or belongs to another owner, and otherwise assigns the new name
 * and saves. Apart from the three services injected into the constructor, the handler keeps no
 * state between calls.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Commands.UpdateDashboard;

/// <summary>
/// Обработчик команды обновления дашборда
/// </summary>
public class UpdateDashboardCommandHandler : IRequestHandler<UpdateDashboardCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateDashboardCommandHandler> _logger;

    public UpdateDashboardCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<UpdateDashboardCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateDashboardCommand request, CancellationToken cancellationToken)
    {
        // A missing user id ends the request with UnauthorizedAccessException before any database
        // read or log entry.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} обновляет дашборд {DashboardId}", currentUserId, request.Id);

        // Получаем дашборд
        var dashboard = await _context.Dashboards
            .FirstOrDefaultAsync(d => d.Id == request.Id, cancellationToken);

        if (dashboard == null)
        {
            _logger.LogWarning("Дашборд {DashboardId} не найден", request.Id);
            // Existence is checked before ownership, so an unknown id raises NotFoundException for
            // any caller.
            throw new NotFoundException(nameof(Domain.Entities.Dashboard), request.Id);
        }

        // Проверяем, что пользователь является владельцем дашборда
        if (dashboard.OwnerId != currentUserId)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для обновления дашборда {DashboardId}", currentUserId, request.Id);
            throw new UnauthorizedAccessException("У вас нет прав для обновления этого дашборда");
        }

        // Обновляем свойства дашборда
        dashboard.Name = request.Name;
        
        // The entity loaded above carries the name change, and this call writes it. The
        // cancellation token is passed on so that a cancelled request can stop the write.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Дашборд {DashboardId} успешно обновлен пользователем {UserId}", request.Id, currentUserId);

        return Unit.Value;
    }
}
