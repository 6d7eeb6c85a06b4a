/*
 * Returns every dashboard owned by the calling user, newest first, each with its widgets nested
 * inside. Handle rejects a missing user id, then runs one query that filters by owner, orders by
 * creation time and projects dashboards and their widgets into DTOs.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetUserDashboards;

/// <summary>
/// Обработчик запроса получения дашбордов пользователя
/// </summary>
public class GetUserDashboardsQueryHandler : IRequestHandler<GetUserDashboardsQuery, List<DashboardDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUserDashboardsQueryHandler> _logger;

    public GetUserDashboardsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetUserDashboardsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<List<DashboardDto>> Handle(
        GetUserDashboardsQuery request,
        CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId 
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation(
            "Пользователь {UserId} запрашивает список своих дашбордов", 
            currentUserId);

        // No limit is applied, so the result grows with the user's dashboard count, and an empty
        // list is returned when the user owns none. Widgets are projected inline with no explicit
        // sort, so this code does not fix their order within a dashboard; Position is copied as
        // stored.
        var dashboards = await _context.Dashboards
            .Include(d => d.Owner)
            .Include(d => d.Widgets)
            .Where(d => d.OwnerId == currentUserId)
            .OrderByDescending(d => d.CreatedAt)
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
            .ToListAsync(cancellationToken);

        // The logged count is the number of dashboards, not widgets.
        _logger.LogInformation(
            "Найдено {Count} дашбордов для пользователя {UserId}", 
            dashboards.Count, 
            currentUserId);

        return dashboards;
    }
}
