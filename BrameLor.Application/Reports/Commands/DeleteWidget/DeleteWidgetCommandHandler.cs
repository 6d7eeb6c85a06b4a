/*
 * Deletes a widget when the caller owns the dashboard it belongs to. Handle needs a user id, loads
 * the widget together with its dashboard, and throws NotFoundException when no widget matches. It
 * throws UnauthorizedAccessException unless the dashboard's OwnerId equals the caller's id, and
 * only then removes and saves. Ownership is read from the parent dashboard because the widget
 * itself carries no owner in this code.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Reports.Commands.DeleteWidget;

public class DeleteWidgetCommandHandler : IRequestHandler<DeleteWidgetCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteWidgetCommandHandler> _logger;

    public DeleteWidgetCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<DeleteWidgetCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteWidgetCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} удаляет виджет {WidgetId}", currentUserId, request.Id);

        // Include brings the parent dashboard back in the same query, because the ownership check
        // below reads OwnerId from it.
        var widget = await _context.Widgets
            .Include(w => w.Dashboard)
            .FirstOrDefaultAsync(w => w.Id == request.Id, cancellationToken);

        if (widget is null)
        {
            _logger.LogWarning("Виджет {WidgetId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.Widget), request.Id);
        }

        // The null-conditional turns a widget with no dashboard into a null OwnerId. Null never
        // equals the caller's id, so such a widget is refused rather than throwing a null
        // reference error.
        if (widget.Dashboard?.OwnerId != currentUserId)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для удаления виджета {WidgetId}", currentUserId, request.Id);
            throw new UnauthorizedAccessException("У вас нет прав для удаления этого виджета");
        }

        // Only the widget row is removed; its dashboard is left as it is.
        _context.Widgets.Remove(widget);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Виджет {WidgetId} успешно удален пользователем {UserId}", request.Id, currentUserId);

        return Unit.Value;
    }
}
