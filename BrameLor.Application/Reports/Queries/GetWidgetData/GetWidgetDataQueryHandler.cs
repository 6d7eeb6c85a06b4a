/*
 * Builds the data payload for one dashboard widget. Handle requires a signed-in user, loads the
 * widget with its dashboard, and allows only the dashboard's owner. It then parses the widget's
 * JSON config and dispatches on the widget's type string to a generator. Each generator queries
 * tasks and returns an anonymous object shaped for that kind of widget, rebuilt on every call.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetWidgetData;

public class GetWidgetDataQueryHandler(
    IApplicationDbContext context,
    ICurrentUserService _currentUserService,
    ILogger<GetWidgetDataQueryHandler> logger)
    : IRequestHandler<GetWidgetDataQuery, WidgetDataDto>
{
    private readonly IApplicationDbContext _context = context;
    private readonly ICurrentUserService _currentUserService = _currentUserService;
    private readonly ILogger<GetWidgetDataQueryHandler> _logger = logger;

    public async Task<WidgetDataDto> Handle(GetWidgetDataQuery request, CancellationToken cancellationToken)
    {
        // Получаем виджет и проверяем доступ
        var userId = _currentUserService.UserId;
        // This check comes before any database access, so an unauthenticated call never queries
        // widgets.
        if (userId == null)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var currentUserId = userId.Value;

        _logger.LogInformation("Пользователь {UserId} запрашивает данные виджета {WidgetId}", 
            currentUserId, request.WidgetId);

        // The Include loads the dashboard in the same query so the owner check below can read its
        // OwnerId.
        var widget = await _context.Widgets
            .Include(w => w.Dashboard)
            .FirstOrDefaultAsync(w => w.Id == request.WidgetId, cancellationToken);

        if (widget == null)
        {
            _logger.LogWarning("Виджет {WidgetId} не найден", request.WidgetId);
            throw new NotFoundException("Widget", request.WidgetId);
        }

        // Проверяем что пользователь имеет доступ к виджету через дашборд
        if (widget.Dashboard?.OwnerId != currentUserId)
        {
            // A missing dashboard also lands here, because a null OwnerId compares unequal to the
            // user id.
            _logger.LogWarning("Пользователь {UserId} не имеет доступа к виджету {WidgetId}", 
                currentUserId, request.WidgetId);
            throw new UnauthorizedAccessException("У вас нет доступа к этому виджету");
        }

        // Десериализуем конфигурацию
        var config = System.Text.Json.JsonSerializer.Deserialize<WidgetConfig>(widget.Config);
        // A stored JSON literal null yields null here, while malformed JSON already throws from
        // the serializer.
        if (config == null)
        {
            throw new InvalidOperationException($"Невалидная конфигурация виджета {request.WidgetId}");
        }

        // Генерируем данные в зависимости от типа виджета
        var data = await GenerateWidgetDataAsync(widget.Type, config, currentUserId, cancellationToken);

        _logger.LogInformation("Данные виджета {WidgetId} успешно сгенерированы", request.WidgetId);

        return new WidgetDataDto
        {
            WidgetId = widget.Id,
            Type = widget.Type,
            Data = data,
            LastUpdated = DateTime.UtcNow
        };
    }

    private async Task<object> GenerateWidgetDataAsync(string type, WidgetConfig config, long userId, CancellationToken cancellationToken)
    {
        // Matching is exact and case-sensitive. "Number" and "Metric" are synonyms, as are
        // "BarChart" and "Chart", and any other string, including other casing, throws
        // NotSupportedException.
        return type switch
        {
            "Number" or "Metric" => await GenerateNumberWidgetDataAsync(config, userId, cancellationToken),
            "BarChart" or "Chart" => await GenerateBarChartWidgetDataAsync(config, userId, cancellationToken),
            "PieChart" => await GeneratePieChartWidgetDataAsync(config, userId, cancellationToken),
            "LineChart" => await GenerateLineChartWidgetDataAsync(config, userId, cancellationToken),
            "Table" => await GenerateTableWidgetDataAsync(config, userId, cancellationToken),
            _ => throw new NotSupportedException($"Тип виджета '{type}' не поддерживается")
        };
    }

    private async Task<object> GenerateNumberWidgetDataAsync(WidgetConfig config, long userId, CancellationToken cancellationToken)
    {
        // KPI карточка - показываем основную метрику
        var value = await _context.Tasks
            .Where(t => t.AssigneeId == userId)
            .CountAsync(cancellationToken);

        // Value counts all tasks assigned to the user, and the label falls back to fixed text when
        // the config has no Title.
        return new
        {
            value,
            label = config.Title ?? "Мои задачи",
        };
    }

    private async Task<object> GenerateBarChartWidgetDataAsync(WidgetConfig config, long userId, CancellationToken cancellationToken)
    {
        // Получаем данные из Tasks сгруппированные по статусу
        var taskStatusData = await _context.Tasks
            .Where(t => t.AssigneeId == userId)
            .GroupBy(t => t.Status.Name)
            .Select(g => new { status = g.Key, count = g.Count() })
            .ToListAsync(cancellationToken);

        // Both lists come from the same result list, so labels[i] and data[i] describe the same
        // status.
        var labels = taskStatusData.Select(x => x.status).ToList();
        var data = taskStatusData.Select(x => x.count).ToList();

        return new
        {
            labels,
            data
        };
    }

    private async Task<object> GeneratePieChartWidgetDataAsync(WidgetConfig config, long userId, CancellationToken cancellationToken)
    {
        // A pie chart gets exactly the bar chart's labels/data shape, one slice per status.
        return await GenerateBarChartWidgetDataAsync(config, userId, cancellationToken);
    }

    private async Task<object> GenerateLineChartWidgetDataAsync(WidgetConfig config, long userId, CancellationToken cancellationToken)
    {
        // Временной ряд в последние 7 дней
        var startDate = DateTime.UtcNow.AddDays(-7).Date;
        
        // This counts every task created on or after startDate, one entry per calendar day. For
        // example, at 15:00 UTC on the 10th, startDate is the 3rd at 00:00, so days 3 through 10
        // are covered. Days with no tasks produce no entry, so labels can skip dates.
        var taskCounts = await _context.Tasks
            .Where(t => t.CreatedAt >= startDate)
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { date = g.Key, count = g.Count() })
            .OrderBy(x => x.date)
            .ToListAsync(cancellationToken);

        var data = taskCounts.Select(x => x.count).ToList();
        // Labels use day.month, such as 05.03, and stay aligned with data because both come from
        // the same ordered list.
        var labels = taskCounts.Select(x => x.date.ToString("dd.MM")).ToList();

        return new
        {
            series = new[] 
            {
                new { name = "Созданные задачи", data }
            },
            labels
        };
    }

    private async Task<object> GenerateTableWidgetDataAsync(WidgetConfig config, long userId, CancellationToken cancellationToken)
    {
        // Показательная таблица: последние 10 задач
        var recentTasks = await _context.Tasks
            .Where(t => t.AssigneeId == userId)
            .OrderByDescending(t => t.CreatedAt)
            .Take(10)
            .Select(t => new
            {
                id = t.Id,
                title = t.Title,
                status = t.Status.Name,
                priority = t.Priority.Name,
                createdAt = t.CreatedAt
            })
            .ToListAsync(cancellationToken);
            
        // Rows hold at most the ten newest tasks assigned to the user, newest first. The columns
        // array gives headers in the same order as each row's fields.
        return new
        {
            columns = new[] { "ID", "Название", "Статус", "Приоритет", "Создано" },
            rows = recentTasks
        };
    }
}
