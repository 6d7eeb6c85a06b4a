/*
 * Returns one dashboard with its widgets as a DashboardDto, but only to its owner. Handle resolves
 * the caller's id and runs a single query that filters by id and projects the dashboard, its
 * owner's full name and each widget into DTOs. It then throws NotFoundException if no row matched,
 * and UnauthorizedAccessException if the projected OwnerId is not the caller's. The projection
 * itself is returned, so no tracked entity is handed out.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetDashboardById;

/// <summary>
/// Обработчик запроса дашборда по идентификатору
/// </summary>
public class GetDashboardByIdQueryHandler : IRequestHandler<GetDashboardByIdQuery, DashboardDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetDashboardByIdQueryHandler> _logger;

    public GetDashboardByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetDashboardByIdQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<DashboardDto> Handle(GetDashboardByIdQuery request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} запрашивает дашборд {DashboardId}", currentUserId, request.Id);

        // The Select runs inside the query, so only the listed columns feed the DTO. Widgets
        // becomes a list in whatever order the database returns them, because there is no OrderBy,
        // and a dashboard without widgets gets an empty list.
        var dashboard = await _context.Dashboards
            .Include(d => d.Owner)
            .Include(d => d.Widgets)
            .Where(d => d.Id == request.Id)
            .Select(d => new DashboardDto
            {
                Id = d.Id,
                Name = d.Name,
                OwnerId = d.OwnerId,
                OwnerName = d.Owner.FullName,
                CreatedAt = d.CreatedAt,
                Widgets = d.Widgets.Select(w => new WidgetDto
                {
                    Id = w.Id,
                    DashboardId = w.DashboardId,
                    Type = w.Type,
                    Config = w.Config,
                    Position = w.Position,
                    CreatedAt = w.CreatedAt
                }).ToList()
            })
            .FirstOrDefaultAsync(cancellationToken);

        // FirstOrDefaultAsync yields null when no dashboard has the requested id.
        if (dashboard == null)
        {
            _logger.LogWarning("Дашборд {DashboardId} не найден", request.Id);
            throw new NotFoundException("Dashboard", request.Id);
        }

        // Проверяем, что пользователь имеет доступ к дашборду (владелец)
        if (dashboard.OwnerId != currentUserId)
        {
            // Ownership is checked on the projected DTO after the full read, so a non-owner's
            // request still loads every widget before being refused.
            _logger.LogWarning("Пользователь {UserId} не имеет доступа к дашборду {DashboardId}", currentUserId, request.Id);
            throw new UnauthorizedAccessException("У вас нет доступа к этому дашборду");
        }

        // The count comes from the list built by the projection, so a dashboard with three widgets
        // logs 3.
        _logger.LogInformation("Дашборд {DashboardId} найден с {WidgetCount} виджетами", request.Id, dashboard.Widgets.Count);

        return dashboard;
    }
}
