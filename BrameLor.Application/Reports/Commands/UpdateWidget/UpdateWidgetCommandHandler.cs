/*
 * Changes a widget's type, configuration and position when the caller owns the dashboard that
 * holds it. Handle loads the widget together with its Dashboard navigation, so ownership is judged
 * by the parent dashboard's OwnerId rather than by anything on the widget itself. It then copies
 * the three request values onto the widget and saves through the context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Commands.UpdateWidget;

/// <summary>
/// Обработчик команды обновления виджета
/// </summary>
public class UpdateWidgetCommandHandler : IRequestHandler<UpdateWidgetCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateWidgetCommandHandler> _logger;

    public UpdateWidgetCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<UpdateWidgetCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateWidgetCommand request, CancellationToken cancellationToken)
    {
        // An unauthenticated caller is refused before the widget query runs.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} обновляет виджет {WidgetId}", currentUserId, request.Id);

        // Получаем виджет со связанными данными
        var widget = await _context.Widgets
            .Include(w => w.Dashboard)
            .FirstOrDefaultAsync(w => w.Id == request.Id, cancellationToken);

        if (widget == null)
        {
            _logger.LogWarning("Виджет {WidgetId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.Widget), request.Id);
        }

        // Проверяем, что пользователь является владельцем дашборда
        if (widget.Dashboard?.OwnerId != currentUserId)
        {
            // If the widget has no Dashboard, the null-conditional gives null, which can never
            // equal the user id. Such a widget is therefore refused as unauthorized rather than
            // updated.
            _logger.LogWarning("Пользователь {UserId} не имеет прав для обновления виджета {WidgetId}", currentUserId, request.Id);
            throw new UnauthorizedAccessException("У вас нет прав для обновления этого виджета");
        }

        // Обновляем свойства виджета
        widget.Type = request.Type;
        widget.Config = request.Config;
        // Position is replaced with the request value as is. Other widgets on the same dashboard
        // are not read or changed.
        widget.Position = request.Position;

        // The three assignments above reach the database only here.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Виджет {WidgetId} успешно обновлен пользователем {UserId}", request.Id, currentUserId);

        return Unit.Value;
    }
}
