/*
 * Generates a report from a stored template for the current user and returns it as a ReportDto.
 * Handle loads the template, checks access and saves a Report row marked InProgress. It then calls
 * GenerateReportDataAsync, which parses the template's JSON Config into ReportConfig and picks one
 * of three builders by its DataSource. On success the row becomes Completed and an audit entry is
 * written. On any exception the row becomes Failed with the message, a failure audit entry is
 * written, and the exception is rethrown.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using BrameLor.Application.Reports.Common;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Reports.Commands.GenerateReport;

public class GenerateReportCommandHandler : IRequestHandler<GenerateReportCommand, ReportDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GenerateReportCommandHandler> _logger;
    private readonly IAuditLogService _auditLogService;

    public GenerateReportCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GenerateReportCommandHandler> logger,
        IAuditLogService auditLogService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
        _auditLogService = auditLogService;
    }

    /// <summary>
    /// The Report row is saved twice: once as InProgress before generation and once with the final
    /// status, so a failed run still leaves a record.
    /// </summary>
    public async Task<ReportDto> Handle(GenerateReportCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation(
            "Пользователь {UserId} генерирует отчет по шаблону {TemplateId}",
            currentUserId, request.TemplateId);

        // 1. Находим шаблон
        var template = await _context.ReportTemplates
            .FirstOrDefaultAsync(rt => rt.Id == request.TemplateId, cancellationToken);

        // A missing template throws NotFoundException before anything is written.
        if (template == null)
        {
            _logger.LogWarning("Шаблон отчета {TemplateId} не найден", request.TemplateId);
            throw new NotFoundException(nameof(ReportTemplate), request.TemplateId);
        }

        // 2. Проверяем права доступа
        if (!template.IsShared && template.OwnerId != currentUserId)
        {
            // A template is usable by its owner, or by anyone when IsShared is set; other users
            // are rejected here, before a Report row exists.
            _logger.LogWarning(
                "Пользователь {UserId} не имеет доступа к шаблону {TemplateId}",
                currentUserId, request.TemplateId);
            throw new UnauthorizedAccessException("У вас нет доступа к этому шаблону");
        }

        // 3. Создаем запись о генерации отчета
        var report = new Report
        {
            Id = Guid.NewGuid(),
            TemplateId = request.TemplateId,
            GeneratedBy = currentUserId,
            GeneratedAt = DateTime.UtcNow,
            Parameters = JsonSerializer.Serialize(request.Parameters),
            Status = "InProgress"
        };

        // The request parameters are kept on the row as serialized JSON and copied into the
        // returned DTO unchanged.
        _context.Reports.Add(report);
        await _context.SaveChangesAsync(cancellationToken);

        try
        {
            // 4. Генерируем данные отчета
            var reportData = await GenerateReportDataAsync(template, request.Parameters, currentUserId, cancellationToken);

            // 5. Обновляем статус отчета
            report.Status = "Completed";
            // Only reached when data generation succeeded; an exception from this save or from the
            // audit call below still falls into the catch and turns the row to Failed.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Отчет {ReportId} успешно сгенерирован пользователем {UserId}",
                report.Id, currentUserId);

            // 6. Записываем действие в аудит
            await _auditLogService.LogAsync(
                currentUserId,
                "ReportGenerated",
                "Report",
                report.Id.ToString(),
                $"Сгенерирован отчет '{template.Name}' (шаблон: {template.Id})",
                null,
                cancellationToken);

            // 7. Возвращаем результат
            var user = await _context.Users.FindAsync(new object[] { currentUserId }, cancellationToken);

            return new ReportDto
            {
                Id = report.Id,
                TemplateId = report.TemplateId,
                TemplateName = template.Name,
                GeneratedBy = report.GeneratedBy,
                GeneratedByName = user?.FullName ?? "Unknown",
                GeneratedAt = report.GeneratedAt,
                Parameters = report.Parameters,
                FilePath = report.FilePath,
                Status = report.Status,
                Data = reportData
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при генерации отчета {ReportId} по шаблону {TemplateId}", 
                report.Id, request.TemplateId);

            // The same tracked report entity is updated, so this save rewrites the row created
            // above rather than adding a new one.
            report.Status = "Failed";
            report.ErrorMessage = ex.Message;
            await _context.SaveChangesAsync(cancellationToken);

            await _auditLogService.LogAsync(
                currentUserId,
                "ReportGenerationFailed",
                "Report",
                report.Id.ToString(),
                $"Ошибка генерации отчета по шаблону {request.TemplateId}: {ex.Message}",
                null,
                cancellationToken);

            throw;
        }
    }

    /// <summary>
    /// Dispatch on DataSource is an exact, case-sensitive string match, while JSON property names
    /// bind case-insensitively, so dataSource and DataSource both work.
    /// </summary>
    private async Task<object> GenerateReportDataAsync(
        ReportTemplate template, 
        Dictionary<string, object> parameters, 
        long userId,
        CancellationToken cancellationToken)
    {
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var config = JsonSerializer.Deserialize<ReportConfig>(template.Config, jsonOptions);
        
        // Deserialize returns null only when the stored JSON is the literal null; malformed JSON
        // throws JsonException instead.
        if (config == null)
        {
            throw new InvalidOperationException("Невалидная конфигурация шаблона");
        }

        switch (config.DataSource)
        {
            case "TimeLogEntries":
                return await GenerateTimeTrackingReportAsync(config, parameters, userId, cancellationToken);
            
            case "Projects":
                return await GenerateProjectsReportAsync(config, parameters, userId, cancellationToken);
            
            case "Tasks":
                return await GenerateTasksReportAsync(config, parameters, userId, cancellationToken);
            
            default:
                throw new NotSupportedException($"Источник данных '{config.DataSource}' не поддерживается");
        }
    }

    private async Task<object> GenerateTimeTrackingReportAsync(
        ReportConfig config,
        Dictionary<string, object> parameters,
        long userId,
        CancellationToken cancellationToken)
    {
        // Both bounds are optional and applied to StartTime: from is inclusive, to is exclusive,
        // and a value that fails DateTime.TryParse is silently ignored.
        var query = _context.TimeLogEntries.AsQueryable();

        // Применяем фильтры
        if (parameters.ContainsKey("from") && DateTime.TryParse(parameters["from"].ToString(), out var fromDate))
        {
            // A parsed Local time is converted to UTC; an Unspecified one, such as a plain date
            // with no offset, is taken as already UTC, so a bare date means midnight UTC.
            var fromUtc = fromDate.Kind == DateTimeKind.Local ? fromDate.ToUniversalTime() : DateTime.SpecifyKind(fromDate, DateTimeKind.Utc);
            query = query.Where(tle => tle.StartTime >= fromUtc);
        }

        if (parameters.ContainsKey("to") && DateTime.TryParse(parameters["to"].ToString(), out var toDate))
        {
            var toUtc = toDate.Kind == DateTimeKind.Local ? toDate.ToUniversalTime() : DateTime.SpecifyKind(toDate, DateTimeKind.Utc);
            query = query.Where(tle => tle.StartTime < toUtc);
        }

        // User, Task and its Project are loaded eagerly so the name lookups below work after the
        // query; any of them may still be null and get placeholder text.
        var timeLogs = await query
            .Include(tle => tle.User)
            .Include(tle => tle.Task)
                .ThenInclude(t => t.Project)
            .ToListAsync(cancellationToken);

        // TimeSpent is the entry length in hours, for example a 09:00 to 10:30 entry gives 1.5.
        var result = timeLogs.Select(tle => new
        {
            UserName = tle.User?.FullName ?? "Unknown",
            TaskTitle = tle.Task?.Title ?? "Без задачи",
            ProjectName = tle.Task?.Project?.Name ?? "Без проекта",
            TimeSpent = (tle.EndTime - tle.StartTime).TotalHours,
            ActivityLevel = tle.ActivityLevel,
            Date = tle.StartTime.ToString("yyyy-MM-dd")
        }).ToList();

        // The Any check is needed because Average throws on an empty sequence; an empty result
        // reports 0 hours and 0 activity.
        return new
        {
            Fields = config.Fields,
            Data = result,
            TotalHours = result.Sum(x => x.TimeSpent),
            AverageActivityLevel = result.Any() ? result.Average(x => x.ActivityLevel) : 0
        };
    }

    private async Task<object> GenerateProjectsReportAsync(
        ReportConfig config,
        Dictionary<string, object> parameters,
        long userId,
        CancellationToken cancellationToken)
    {
        // Archived projects are excluded; each remaining project is loaded with its tasks, their
        // statuses and its members, and all counting happens in memory.
        var query = _context.Projects
            .Include(p => p.Tasks)
                .ThenInclude(t => t.Status)
            .Include(p => p.Members)
            .Where(p => !p.IsArchived);

        var projects = await query.ToListAsync(cancellationToken);

        // Progress is the completed share as a percentage, for example 3 completed of 4 tasks
        // gives 75; the Any guard returns 0 for a project with no tasks instead of dividing 0 by
        // 0.
        var result = projects.Select(p => new
        {
            Name = p.Name,
            TotalTasks = p.Tasks?.Count ?? 0,
            CompletedTasks = p.Tasks?.Count(t => t.Status?.Name == TaskStatusNames.Completed) ?? 0,
            InProgressTasks = p.Tasks?.Count(t => t.Status?.Name == TaskStatusNames.InProgress) ?? 0,
            TeamSize = p.Members?.Count ?? 0,
            Progress = p.Tasks?.Any() == true 
                ? (double)p.Tasks.Count(t => t.Status?.Name == TaskStatusNames.Completed) / p.Tasks.Count * 100 
                : 0,
            CreatedAt = p.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")
        }).ToList();

        return new
        {
            Fields = config.Fields,
            Data = result
        };
    }

    private async Task<object> GenerateTasksReportAsync(
        ReportConfig config,
        Dictionary<string, object> parameters,
        long userId,
        CancellationToken cancellationToken)
    {
        // Группируем задачи по статусу и дате создания
        var startDate = DateTime.UtcNow.AddMonths(-1);
        // The window starts one month before now unless a parseable from value replaces it,
        // converted to UTC as in the time report; no upper bound applies.
        if (parameters.ContainsKey("from") && DateTime.TryParse(parameters["from"].ToString(), out var fromDate))
        {
            startDate = fromDate.Kind == DateTimeKind.Local ? fromDate.ToUniversalTime() : DateTime.SpecifyKind(fromDate, DateTimeKind.Utc);
        }

        // Only CreatedAt and the status name are fetched; a task without a status gets a null name
        // and is never counted as completed.
        var tasks = await _context.Tasks
            .Where(t => t.CreatedAt >= startDate)
            .Include(t => t.Status)
            .Select(t => new
            {
                t.CreatedAt,
                StatusName = t.Status != null ? t.Status.Name : null
            })
            .ToListAsync(cancellationToken);

        // Tasks are grouped by calendar day of CreatedAt, and ordering the yyyy-MM-dd strings
        // sorts days chronologically; two tasks on one day, one completed, give counts 2 and 1.
        var result = tasks
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new
            {
                Date = g.Key.ToString("yyyy-MM-dd"),
                CreatedCount = g.Count(),
                CompletedCount = g.Count(t => t.StatusName == TaskStatusNames.Completed)
            })
            .OrderBy(x => x.Date)
            .ToList();

        return new
        {
            Fields = config.Fields,
            Data = result
        };
    }
}

/// <summary>
/// Shape of a template's Config JSON: DataSource selects the builder and Fields is passed through
/// to the report output untouched.
/// </summary>
public class ReportConfig
{
    public string[] Fields { get; set; } = null!;
    public string DataSource { get; set; } = null!;
    public string? Description { get; set; }
}
