/*
 * Adds a widget to a dashboard for that dashboard's owner and returns the new widget as a
 * WidgetDto. The handler requires a signed-in user and loads the dashboard by id. A missing
 * dashboard raises NotFoundException, and a caller who is not the owner raises
 * UnauthorizedAccessException. Only then is the widget created, saved and logged.
 */
using BrameLor.Application.Reports.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Commands.AddWidget;

/// <summary>
/// Обработчик команды добавления виджета на дашборд
/// </summary>
public class AddWidgetCommandHandler : IRequestHandler<AddWidgetCommand, WidgetDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AddWidgetCommandHandler> _logger;

    public AddWidgetCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<AddWidgetCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<WidgetDto> Handle(AddWidgetCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        if (!currentUserId.HasValue)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        _logger.LogInformation("Пользователь {UserId} добавляет виджет типа '{Type}' на дашборд {DashboardId}",
            currentUserId, request.Type, request.DashboardId);

        // The dashboard is loaded only for the existence and ownership checks below and is not
        // modified.
        var dashboard = await _context.Dashboards
            .FirstOrDefaultAsync(d => d.Id == request.DashboardId, cancellationToken);

        if (dashboard == null)
        {
            _logger.LogWarning("Дашборд {DashboardId} не найден", request.DashboardId);
            throw new NotFoundException("Dashboard", request.DashboardId);
        }

        // currentUserId has a value at this point, so the owner is compared with the real user id;
        // only the owner gets past this check.
        if (dashboard.OwnerId != currentUserId)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для добавления виджетов на дашборд {DashboardId}",
                currentUserId, request.DashboardId);
            throw new UnauthorizedAccessException("У вас нет прав для изменения этого дашборда");
        }

        // The id is generated here and not by the database, so the log and the returned DTO can
        // use widget.Id; CreatedAt is taken in UTC.
        var widget = new Widget
        {
            Id = Guid.NewGuid(),
            DashboardId = request.DashboardId,
            Type = request.Type,
            Config = request.Config,
            Position = request.Position,
            CreatedAt = DateTime.UtcNow
        };

        // Add only stages the widget, and nothing is written until SaveChangesAsync; if the save
        // throws, the success log and the DTO are never produced.
        _context.Widgets.Add(widget);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Виджет {WidgetId} успешно добавлен на дашборд {DashboardId}",
            widget.Id, request.DashboardId);

        return new WidgetDto
        {
            Id = widget.Id,
            DashboardId = widget.DashboardId,
            Type = widget.Type,
            Config = widget.Config,
            Position = widget.Position,
            CreatedAt = widget.CreatedAt
        };
    }
}
