/*
 * Returns one user's time log entries, newest first, with their task, project and screenshots, for
 * a timeline view. The handler first requires an authenticated caller and then confirms that the
 * target user exists. Only callers holding the admin or director role may view another user's
 * data. Optional task and time-range filters narrow the query before it is loaded and mapped into
 * DTOs. Totals of time and screenshots are computed only for the log line.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.TimeTracking.Common;

namespace BrameLor.Application.TimeTracking.Queries.GetUserActivity;

/// <summary>
/// Запрос для получения детальных записей активности пользователя
/// Используется для показа таймлайна работы пользователя с возможностью просмотра скриншотов
/// </summary>
public record GetUserActivityQuery : IRequest<List<TimeLogEntryDto>>
{
    /// <summary>
    /// ID пользователя, чью активность нужно получить
    /// </summary>
    public required long UserId { get; init; }

    /// <summary>
    /// ID задачи для фильтрации (опционально)
    /// </summary>
    public Guid? TaskId { get; init; }

    /// <summary>
    /// Дата начала периода
    /// </summary>
    public DateTime? From { get; init; }

    /// <summary>
    /// Дата окончания периода
    /// </summary>
    public DateTime? To { get; init; }
}

/// <summary>
/// Обработчик запроса детальной активности пользователя
/// </summary>
public class GetUserActivityQueryHandler : IRequestHandler<GetUserActivityQuery, List<TimeLogEntryDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUserActivityQueryHandler> _logger;

    public GetUserActivityQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetUserActivityQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// The checks run in a fixed order and throw UnauthorizedAccessException, then
    /// NotFoundException, then ForbiddenAccessException; if all pass, it returns the filtered
    /// entries mapped to DTOs, possibly as an empty list.
    /// </summary>
    public async Task<List<TimeLogEntryDto>> Handle(GetUserActivityQuery request, CancellationToken cancellationToken)
    {
        // STEP 1: Validate user authentication
        if (_currentUserService.UserId == null)
            throw new UnauthorizedAccessException("User not authorized");

        // Read once after the null check, then compared below with the requested id to decide
        // whether the role check applies.
        long currentUserId = _currentUserService.UserId.Value;

        // STEP 2: Check if target user exists
        var targetUser = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        // This runs before the access check, so an unknown id yields NotFoundException whatever
        // the caller's roles.
        if (targetUser == null)
        {
            _logger.LogWarning("⚠️ Пользователь {UserId} не найден", request.UserId);
            throw new NotFoundException("User", request.UserId);
        }

        // STEP 3: Check access rights
        // Если запрашивается активность другого пользователя, нужно иметь права admin/director
        if (request.UserId != currentUserId)
        {
            // Only a request for another user's data reaches here. Null roles are treated as an
            // empty list, so such a caller is denied unless one of the two role names is present.
            _logger.LogInformation(
                "🔍 Пользователь {CurrentUserId} запрашивает детальную активность пользователя {TargetUserId}",
                currentUserId, request.UserId);

            // Проверить роли admin или director
            bool hasAccess = SystemRoles.HasAnyRole(
                _currentUserService.UserRoles ?? Array.Empty<string>(),
                "Админ",
                "Директор");

            if (!hasAccess)
            {
                _logger.LogWarning(
                    "⚠️ Пользователь {UserId} не имеет прав для просмотра активности другого пользователя",
                    currentUserId);
                throw new ForbiddenAccessException("You do not have permission to view other users' activity data");
            }
        }

        // STEP 4: Query time log entries with related data
        _logger.LogInformation(
            "📋 Получение детальной активности: UserId={UserId}, TaskId={TaskId}, From={From}, To={To}",
            request.UserId, request.TaskId, request.From, request.To);

        // User, task with its project, and screenshots are loaded eagerly because the mapping
        // below reads them; the user filter is always applied, and the others are added only when
        // given.
        var query = _context.TimeLogEntries
            .Include(t => t.User)
            .Include(t => t.Task)
                .ThenInclude(task => task.Project)
            .Include(t => t.Screenshots)
            .Where(t => t.UserId == request.UserId);

        if (request.TaskId.HasValue)
        {
            query = query.Where(t => t.TaskId == request.TaskId.Value);
        }

        if (request.From.HasValue)
        {
            // With both bounds, an entry must lie wholly inside the range: for From 09:00 and To
            // 17:00, an entry from 16:30 to 17:30 passes this start check but is dropped by the
            // end check below.
            query = query.Where(t => t.StartTime >= request.From.Value);
        }

        if (request.To.HasValue)
        {
            query = query.Where(t => t.EndTime <= request.To.Value);
        }

        // Newest entries come first by start time, while screenshots within each entry are ordered
        // oldest first during mapping.
        var entries = await query
            .OrderByDescending(t => t.StartTime)
            .ToListAsync(cancellationToken);

        // STEP 5: Handle empty results
        if (entries.Count == 0)
        {
            _logger.LogInformation("ℹ️ Записей активности не найдено по заданным критериям");
            // Returning early skips the mapping and the statistics log, and the caller gets an
            // empty list rather than null.
            return new List<TimeLogEntryDto>();
        }

        // STEP 6: Map to DTOs with nested screenshots
        var result = entries.Select(e => new TimeLogEntryDto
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
            // Определяем является ли это "работой со своей проектной задачей"
            IsCreditedToProject = e.TaskId != null && e.Task?.ProjectId != null,
            ProjectId = e.Task?.ProjectId,
            ProjectName = e.Task?.Project?.Name,
            Screenshots = e.Screenshots
                .OrderBy(s => s.TakenAt)
                .Select(s => new ScreenshotDto
                {
                    Id = s.Id,
                    TimeLogEntryId = s.TimeLogEntryId,
                    NasPath = s.NasPath,
                    TakenAt = s.TakenAt
                })
                .ToList()
        }).ToList();

        // STEP 7: Calculate aggregate statistics
        var totalMinutes = entries.Sum(e => (e.EndTime - e.StartTime).TotalMinutes);
        // These totals serve only the log line below; for entries of 30 and 60 minutes, the log
        // reports 1.50 hours.
        var totalScreenshots = entries.Sum(e => e.Screenshots.Count);

        _logger.LogInformation(
            "✅ Найдено {Count} записей активности, общее время: {Hours:F2} часов, скриншотов: {Screenshots}",
            result.Count, totalMinutes / 60, totalScreenshots);

        // Each DTO gets UserName "Unknown" when the user row is absent, and IsCreditedToProject is
        // true only when the entry has a task whose ProjectId is set.
        return result;
    }
}
