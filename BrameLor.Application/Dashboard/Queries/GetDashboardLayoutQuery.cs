/*
 * Returns a fixed dashboard layout of five widgets, built in memory on each call. It reads no
 * database and uses nothing from the request or the current user. The widgets are only logged at
 * debug level before being returned.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using BrameLor.Application.Dashboard.Common;

namespace BrameLor.Application.Dashboard.Queries;

/// <summary>
/// Получить макет дашборда
/// </summary>
public record GetDashboardLayoutQuery : IRequest<DashboardLayoutDto>;

/// <summary>
/// Обработчик получения макета дашборда
/// </summary>
public class GetDashboardLayoutQueryHandler : IRequestHandler<GetDashboardLayoutQuery, DashboardLayoutDto>
{
    private readonly ILogger<GetDashboardLayoutQueryHandler> _logger;

    public GetDashboardLayoutQueryHandler(ILogger<GetDashboardLayoutQueryHandler> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The work is synchronous and is wrapped in Task.FromResult. The list order, with widget-5
    /// placed before widget-3, is the order the layout carries.
    /// </summary>
    public Task<DashboardLayoutDto> Handle(GetDashboardLayoutQuery request, CancellationToken cancellationToken)
    {
        _logger.LogDebug("=== GetDashboardLayoutQueryHandler.Handle вызван ===");
        
        // Генерируем DTO дашборда прямо здесь, в слое Application
        var widgets = new List<WidgetDto>
        {
            new("widget-1", "TaskList",     "Мои задачи",      0, 0, 2, 1),
            new("widget-2", "RecentProjects", "Недавние проекты", 0, 1, 1, 1),
            new("widget-5", "NotificationsHistory", "История уведомлений", 0, 2, 1, 1),
            new("widget-3", "ActivityStream", "Лента активности",1, 1, 1, 1),
            new("widget-4", "QuickLinks",     "Быстрые ссылки",   1, 2, 1, 1)
        };

        var layout = new DashboardLayoutDto(widgets);

        _logger.LogDebug("GetDashboardLayoutQueryHandler - создан макет с {WidgetCount} виджетами", layout.Widgets.Count);
        // Writes one debug line per widget with its id, type and title, after the line that gives
        // the total count.
        foreach (var widget in layout.Widgets)
        {
            _logger.LogDebug("GetDashboardLayoutQueryHandler - виджет: Id={WidgetId}, Type={WidgetType}, Title={WidgetTitle}", widget.Id, widget.Type, widget.Title);
        }
        
        return Task.FromResult(layout);
    }
}
