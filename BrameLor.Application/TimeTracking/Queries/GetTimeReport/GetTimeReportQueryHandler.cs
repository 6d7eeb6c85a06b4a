/*
 * Builds a time report for one user. The target is the caller unless the request names another id,
 * and only holders of the two listed roles may read someone else's data. The handler loads that
 * user's entries with user, task, project and screenshots, optionally narrowed by task and a time
 * window, and sorts them newest first. It then sums them into total hours, average activity and a
 * per-task breakdown, and MapToDto shapes each entry for the response.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.TimeTracking.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.TimeTracking.Queries.GetTimeReport;

public class GetTimeReportQueryHandler
    : IRequestHandler<GetTimeReportQuery, TimeReportDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetTimeReportQueryHandler> _logger;

    public GetTimeReportQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetTimeReportQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<TimeReportDto> Handle(
        GetTimeReportQuery request,
        CancellationToken cancellationToken)
    {
        // Проверка авторизации
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        // Определяем целевого пользователя
        var targetUserId = request.UserId ?? currentUserId;

        // Проверка прав: можно смотреть только свой отчет или быть Админом/Директором
        if (targetUserId != currentUserId)
        {
            // Reaching here means a cross-user request; it is logged even when it is then refused.
            _logger.LogInformation(
                "ℹ️ Пользователь {CurrentUserId} запрашивает данные пользователя {TargetUserId}",
                currentUserId,
                targetUserId);

            // Null roles are treated as none, so such a caller is refused.
            var currentUserRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
            var isAdminOrDirector = SystemRoles.HasAnyRole(currentUserRoles, "Админ", "Директор");

            if (!isAdminOrDirector)
            {
                _logger.LogWarning(
                    "⚠️ Пользователь {UserId} не имеет прав для просмотра отчетов другого пользователя",
                    currentUserId);
                throw new ForbiddenAccessException("You do not have permission to view other users' time reports");
            }
        }

        _logger.LogInformation(
            "📊 Формирование отчета по времени: UserId={UserId}, TaskId={TaskId}, From={From}, To={To}",
            targetUserId,
            request.TaskId,
            request.From,
            request.To);

        // 🔍 Загружаем записи через DbContext
        var query = _context.TimeLogEntries
            .Include(t => t.User)
            .Include(t => t.Task)
                .ThenInclude(task => task.Project)
            .Include(t => t.Screenshots)
            .Where(t => t.UserId == targetUserId);

        // Фильтрация по задаче
        if (request.TaskId.HasValue)
        {
            // Each filter is added only when its value is set, so a request with none returns all
            // of the target user's entries.
            query = query.Where(t => t.TaskId == request.TaskId.Value);
        }

        // Фильтрация по датам
        if (request.From.HasValue)
        {
            // From bounds StartTime and To bounds EndTime, so only entries lying fully inside the
            // window count. With From at 09:00, an entry from 08:50 to 09:10 is left out.
            query = query.Where(t => t.StartTime >= request.From.Value);
        }

        if (request.To.HasValue)
        {
            query = query.Where(t => t.EndTime <= request.To.Value);
        }

        // Выполняем запрос
        var entries = await query
            .OrderByDescending(t => t.StartTime)
            .ToListAsync(cancellationToken);

        // Returning early also avoids Average, which throws on an empty sequence.
        if (entries.Count == 0)
        {
            _logger.LogInformation("ℹ️ Записей времени не найдено по заданным критериям");

            // Возвращаем пустой отчет
            return new TimeReportDto
            {
                TotalHours = 0,
                AverageActivityLevel = 0,
                Entries = new List<TimeLogEntryDto>(),
                TimeByTask = new Dictionary<Guid, TaskTimeInfo>()
            };
        }

        // 🗺️ Маппинг в DTO
        var entryDtos = entries.Select(MapToDto).ToList();

        // 📊 Расчет статистики
        var totalMinutes = entries.Sum(e => (e.EndTime - e.StartTime).TotalMinutes);
        // Durations are summed in minutes as doubles and are not scaled by CreditedPercent.
        // Entries of 90 and 30 minutes give 120 minutes, so 2.0 hours.
        var totalHours = totalMinutes / 60.0;
        // Plain mean per entry, not weighted by duration: a 10-minute entry at 80 and a 50-minute
        // entry at 20 average 50.
        var averageActivity = entries.Average(e => e.ActivityLevel);

        // 📋 Группировка по задачам (только для записей с TaskId)
        var taskGroups = entries
            .Where(e => e.TaskId.HasValue)
            .GroupBy(e => e.TaskId!.Value);

        // Entries without a task count in the totals above but fall in no group here, so per-task
        // hours can sum to less than TotalHours.
        var timeByTask = new Dictionary<Guid, TaskTimeInfo>();

        foreach (var group in taskGroups)
        {
            var groupEntries = group.ToList();
            var taskMinutes = groupEntries.Sum(e => (e.EndTime - e.StartTime).TotalMinutes);
            // GroupBy keeps source order, so this is the group's most recently started entry. Its
            // task supplies the title and readable id, with "Unknown" and "N/A" when the task did
            // not load.
            var firstEntry = groupEntries.First();

            timeByTask[group.Key] = new TaskTimeInfo
            {
                TaskId = group.Key,
                TaskTitle = firstEntry.Task?.Title ?? "Unknown",
                TaskReadableId = firstEntry.Task?.ReadableId ?? "N/A",
                TotalHours = taskMinutes / 60.0,
                AverageActivityLevel = groupEntries.Average(e => e.ActivityLevel),
                EntriesCount = groupEntries.Count
            };
        }

        _logger.LogInformation(
            "✅ Отчет сформирован: {TotalHours:F2} часов, средняя активность: {AvgActivity:F0}%, задач: {TaskCount}",
            totalHours,
            averageActivity,
            timeByTask.Count);

        return new TimeReportDto
        {
            TotalHours = totalHours,
            AverageActivityLevel = averageActivity,
            Entries = entryDtos,
            TimeByTask = timeByTask
        };
    }

    /// <summary>
    /// Null navigations fall back to "Unknown" for the user name and to null for task and project
    /// fields. Screenshots are copied field by field into ScreenshotDto.
    /// </summary>
    private static TimeLogEntryDto MapToDto(Domain.Entities.TimeLogEntry e) => new()
    {
        Id = e.Id,
        UserId = e.UserId,
        UserName = e.User?.FullName ?? "Unknown",
        TaskId = e.TaskId,
        TaskTitle = e.Task?.Title,
        TaskReadableId = e.Task?.ReadableId,
        StartTime = e.StartTime,
        EndTime = e.EndTime,
        ActivityLevel = e.ActivityLevel,
        ActiveWindowTitle = e.ActiveWindowTitle,
        SourceFileName = e.SourceFileName,
        AssignmentMethod = e.AssignmentMethod,
        AssignmentReason = e.AssignmentReason,
        CreditedPercent = e.CreditedPercent,
        ProjectId = e.Task?.ProjectId,
        ProjectName = e.Task?.Project?.Name,
        IsCreditedToProject = e.TaskId.HasValue && e.Task?.ProjectId != null,
        Screenshots = e.Screenshots.Select(s => new ScreenshotDto
        {
            Id = s.Id,
            TimeLogEntryId = s.TimeLogEntryId,
            NasPath = s.NasPath,
            TakenAt = s.TakenAt
        }).ToList()
    };
}
