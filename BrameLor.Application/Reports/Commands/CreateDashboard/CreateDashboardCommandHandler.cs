/*
 * Creates a dashboard owned by the calling user and returns it as a DashboardDto. Handle reads the
 * caller's id, builds and inserts the entity, saves it, then reads the same row back with the
 * owner's name joined in. The save must complete before that read-back, because the query goes to
 * the database by id and FirstAsync throws when no row matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Reports.Commands.CreateDashboard;

public class CreateDashboardCommandHandler : IRequestHandler<CreateDashboardCommand, DashboardDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateDashboardCommandHandler> _logger;

    public CreateDashboardCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CreateDashboardCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<DashboardDto> Handle(CreateDashboardCommand request, CancellationToken cancellationToken)
    {
        // A missing user id stops the call before anything is written; otherwise the id becomes
        // the dashboard's OwnerId.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} создает дашборд '{Name}'", 
            currentUserId, request.Name);

        // The Guid is generated here rather than by the database, so the read-back query below can
        // filter on dashboard.Id right away.
        var dashboard = new Domain.Entities.Dashboard
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            OwnerId = currentUserId,
            CreatedAt = DateTime.UtcNow
        };

        _context.Dashboards.Add(dashboard);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Дашборд {DashboardId} '{Name}' успешно создан пользователем {UserId}", 
            dashboard.Id, dashboard.Name, currentUserId);

        // OwnerName comes from the joined user row. Widgets is set to a fresh empty list instead
        // of being read, since this call adds no widgets.
        return await _context.Dashboards
            .Include(d => d.Owner)
            .Include(d => d.Widgets)
            .Where(d => d.Id == dashboard.Id)
            .Select(d => new DashboardDto
            {
                Id = d.Id,
                Name = d.Name,
                OwnerId = d.OwnerId,
                OwnerName = d.Owner.FullName,
                CreatedAt = d.CreatedAt,
                Widgets = new List<WidgetDto>()
            })
            .FirstAsync(cancellationToken);
    }
}
