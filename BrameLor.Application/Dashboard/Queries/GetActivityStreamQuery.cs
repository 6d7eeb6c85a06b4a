/*
 * Builds the current user's activity feed. It gathers the ids of projects the user is a member of
 * or manages, reads the newest task and project activity records in those projects, and merges
 * them into one list sorted newest first. Any failure is logged and returned as an empty feed
 * rather than thrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;

namespace BrameLor.Application.Dashboard.Queries;

/// <summary>
/// Получить ленту активности
/// </summary>
public record GetActivityStreamQuery(int Count = 10) : IRequest<IEnumerable<ActivityStreamItemDto>>;

/// <summary>
/// Обработчик получения ленты активности
/// </summary>
public class GetActivityStreamQueryHandler : IRequestHandler<GetActivityStreamQuery, IEnumerable<ActivityStreamItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetActivityStreamQueryHandler> _logger;

    public GetActivityStreamQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetActivityStreamQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Returns at most request.Count items. The result is empty when there is no signed-in user, no
    /// related project, or any exception.
    /// </summary>
    public async Task<IEnumerable<ActivityStreamItemDto>> Handle(GetActivityStreamQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            _logger.LogDebug("GetActivityStream - UserId = {UserId}", userId);
            if (userId == null)
                return Enumerable.Empty<ActivityStreamItemDto>();

            // 1. Получаем проекты, к которым у пользователя есть отношение (как участник или как руководитель)
            // Сначала проекты, где пользователь является участником
            var userProjects = await _context.ProjectMembers
                .Where(pm => pm.UserId == userId.Value)
                .Select(pm => pm.ProjectId)
                .ToListAsync(cancellationToken);

            // Затем проекты, которыми пользователь руководит
            var managedProjects = await _context.Projects
                .Where(p => p.ManagerId == userId.Value)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            // Объединяем списки проектов
            var allUserProjectIds = userProjects.Union(managedProjects).ToList();

            // The Union above drops an id found in both lists, so a manager who is also a member
            // counts once. With no ids left, there is nothing to query.
            if (!allUserProjectIds.Any())
                return Enumerable.Empty<ActivityStreamItemDto>();

            // 2-3. Берём с запасом свежие записи каждого типа активности
            var fetchLimit = Math.Max(request.Count * 2, request.Count);

            // fetchLimit is twice request.Count, for example 20 rows per activity type when Count
            // is 10. If doubling wraps negative, Math.Max falls back to Count. The two queries are
            // awaited one after the other because a single context runs one operation at a time.
            var taskActivities = await _context.TaskActivities
                .AsNoTracking()
                .Include(ta => ta.Task)
                    .ThenInclude(t => t.Project)
                .Include(ta => ta.User)
                .Where(ta => allUserProjectIds.Contains(ta.Task.ProjectId))
                .OrderByDescending(ta => ta.CreatedAt)
                .Take(fetchLimit)
                .Select(ta => new ActivityStreamItemDto(
                    ta.Id,
                    ta.ActionType,
                    ta.ChangeDescription,
                    ta.User.FullName,
                    ta.CreatedAt,
                    ta.Task.Project.Name,
                    ta.Task.Title,
                    ta.Task.ProjectId,
                    ta.TaskId,
                    false))
                .ToListAsync(cancellationToken);

            // Project entries carry no task title. The last argument is true here and false for
            // task entries, which tells the two kinds apart once they are merged.
            var projectActivities = await _context.ProjectActivities
                .AsNoTracking()
                .Include(pa => pa.Project)
                .Include(pa => pa.User)
                .Where(pa => allUserProjectIds.Contains(pa.ProjectId))
                .OrderByDescending(pa => pa.CreatedAt)
                .Take(fetchLimit)
                .Select(pa => new ActivityStreamItemDto(
                    pa.Id,
                    pa.ActionType,
                    pa.ChangeDescription,
                    pa.User.FullName,
                    pa.CreatedAt,
                    pa.Project.Name,
                    null,
                    pa.ProjectId,
                    pa.TaskId,
                    true))
                .ToListAsync(cancellationToken);

            // Both lists are already newest first. Concatenating, re-sorting in memory and cutting
            // to Count gives the newest items across both kinds, for example 20 + 20 rows reduced
            // to 10.
            return taskActivities
                .Concat(projectActivities)
                .OrderByDescending(a => a.CreatedAt)
                .Take(request.Count)
                .ToList();
        }
        catch (Exception ex)
        {
            // An OperationCanceledException from a cancelled token is caught here too, so
            // cancellation also ends in an empty list.
            _logger.LogError(ex, "Ошибка при получении ленты активности");
            return Enumerable.Empty<ActivityStreamItemDto>();
        }
    }
}
