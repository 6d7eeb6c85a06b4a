/*
 * Builds a project summary for the current user: task counts by status, per-day activity counts
 * and logged time over the last seven UTC days. The handler first checks that a user is present
 * and holds the view permission for the project, then that the project exists. Only after these
 * checks does it run the count, activity and time-log queries. All three parts are combined into
 * one ProjectSummaryDto.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace BrameLor.Application.Projects.Queries;

public class GetProjectSummaryQueryHandler : IRequestHandler<GetProjectSummaryQuery, ProjectSummaryDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;

    public GetProjectSummaryQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task<ProjectSummaryDto> Handle(GetProjectSummaryQuery request, CancellationToken cancellationToken)
    {
        // An anonymous caller is rejected before any database work is done.
        if (!_currentUserService.UserId.HasValue)
        {
            throw new ForbiddenAccessException();
        }

        var hasViewProjectsAccess = await _projectAuthorizationService.HasPermissionAsync(
            _currentUserService.UserId.Value,
            request.ProjectId,
            "Просмотр проектов",
            cancellationToken);

        if (!hasViewProjectsAccess)
        {
            throw new ForbiddenAccessException();
        }

        // The permission check runs first, so a caller without access gets
        // ForbiddenAccessException even when the project does not exist.
        var projectExists = await _context.Projects
            .AnyAsync(p => p.Id == request.ProjectId, cancellationToken);
        if (!projectExists)
        {
            throw new NotFoundException(nameof(Project), request.ProjectId);
        }

        // This query is only composed here, not run; each CountAsync and the id list below send
        // their own query against it.
        var tasksInProjectQuery = _context.Tasks
            .AsNoTracking()
            .Where(t => t.ProjectId == request.ProjectId);

        // Statuses are matched by lower-cased substring, so a status whose name fits both lists is
        // counted as in progress and as completed.
        var inProgressCount = await tasksInProjectQuery.CountAsync(t =>
            t.Status != null &&
            (t.Status.Name.ToLower().Contains("работ") ||
             t.Status.Name.ToLower().Contains("progress")),
            cancellationToken);

        var completedCount = await tasksInProjectQuery.CountAsync(t =>
            t.Status != null &&
            (t.Status.Name.ToLower().Contains("заверш") ||
             t.Status.Name.ToLower().Contains("done") ||
             t.Status.Name.ToLower().Contains("complete")),
            cancellationToken);

        var totalTasksCount = await tasksInProjectQuery.CountAsync(cancellationToken);
        // To-do is the remainder and is clamped at zero. For example, with a total of 10, in
        // progress 4 and completed 7 after such an overlap, 10 - 4 - 7 = -1 becomes 0.
        var todoCount = Math.Max(0, totalTasksCount - inProgressCount - completedCount);

        var taskSummary = new TaskSummaryDto(todoCount, inProgressCount, completedCount, totalTasksCount);

        // The window holds seven whole UTC days, from today minus six up to midnight before
        // tomorrow, with the upper bound exclusive.
        var today = DateTime.UtcNow.Date;
        var rangeStart = today.AddDays(-6);

        var activityByDay = await _context.TaskActivities
            .AsNoTracking()
            .Where(a => a.Task != null &&
                        a.Task.ProjectId == request.ProjectId &&
                        a.CreatedAt >= rangeStart &&
                        a.CreatedAt < today.AddDays(1))
            .GroupBy(a => a.CreatedAt.Date)
            .Select(g => new
            {
                Day = g.Key,
                Count = g.Count()
            })
            .ToListAsync(cancellationToken);

        var activityDictionary = activityByDay.ToDictionary(x => x.Day, x => x.Count);

        var activity = new List<TaskActivityDto>(7);
        // Days with no activity get a zero, so the list always has seven entries, oldest first.
        for (var i = 0; i < 7; i++)
        {
            var day = rangeStart.AddDays(i);
            activity.Add(new TaskActivityDto(
                day,
                activityDictionary.TryGetValue(day, out var count) ? count : 0));
        }

        // The task ids are loaded into memory so that Contains below can match time entries
        // against them.
        var projectTaskIds = await tasksInProjectQuery
            .Select(t => t.Id)
            .ToListAsync(cancellationToken);

        var timeLogEntries = await _context.TimeLogEntries
            .AsNoTracking()
            .Where(t => t.TaskId.HasValue &&
                        projectTaskIds.Contains(t.TaskId.Value))
            .Where(t => t.StartTime >= rangeStart &&
                        t.StartTime < today.AddDays(1))
            .ToListAsync(cancellationToken);

        // Each entry's duration is EndTime minus StartTime, summed in minutes.
        var totalTime = TimeSpan.FromMinutes(timeLogEntries.Sum(e => (e.EndTime - e.StartTime).TotalMinutes));
        
        // Each entry is credited wholly to the date of its StartTime, even if it runs past
        // midnight; values are in hours.
        var timeByDay = timeLogEntries
            .GroupBy(e => e.StartTime.Date)
            .ToDictionary(g => g.Key, g => g.Sum(e => (e.EndTime - e.StartTime).TotalHours));

        var dailyTime = new List<ProjectDailyTimeDto>(7);
        for (var i = 0; i < 7; i++)
        {
            var day = rangeStart.AddDays(i);
            dailyTime.Add(new ProjectDailyTimeDto(
                day,
                timeByDay.TryGetValue(day, out var hours) ? hours : 0));
        }

        var projectTimeSummary = new ProjectTimeSummaryDto(totalTime, dailyTime);

        return new ProjectSummaryDto(taskSummary, activity, projectTimeSummary);
    }
}
