/*
 * Builds a timeline of non-archived projects visible to the current user and gives each a start
 * date, an end date and a progress label. Users holding either listed role see every non-archived
 * project. Others see only projects they are members of or that are granted to a user group they
 * belong to, and with no user id they see none. Projects and then their tasks are loaded in two
 * database queries. Dates and labels are then worked out in memory, with completion judged by
 * substrings of the task status name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BrameLor.Application.Projects.Queries;

public sealed class GetProjectsTimelineQueryHandler : IRequestHandler<GetProjectsTimelineQuery, IReadOnlyCollection<ProjectTimelineItemDto>>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;

    public GetProjectsTimelineQueryHandler(
        IApplicationDbContext dbContext,
        ICurrentUserService currentUserService)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
    }

    public async Task<IReadOnlyCollection<ProjectTimelineItemDto>> Handle(GetProjectsTimelineQuery request, CancellationToken cancellationToken)
    {
        var projectsQuery = _dbContext.Projects
            .AsNoTracking()
            .Where(project => !project.IsArchived);

        // Holders of either listed role skip the membership filter entirely.
        if (!SystemRoles.HasAnyRole(_currentUserService.UserRoles, new[] { "Админ", "Директор" }))
        {
            // With no user id no project is visible.
            if (_currentUserService.UserId is { } currentUserId)
            {
                // Both id sets stay unexecuted queries, so the Contains calls below are translated
                // into subqueries of the single project query.
                var memberProjectIds = _dbContext.ProjectMembers
                    .Where(member => member.UserId == currentUserId)
                    .Select(member => member.ProjectId);

                // Joins the user's group memberships to project group accesses by group id. A
                // project reached through several groups is harmless because it is only tested
                // with Contains.
                var groupProjectIds = _dbContext.UserGroupMembers
                    .Where(groupMember => groupMember.UserId == currentUserId)
                    .Join(
                        _dbContext.ProjectGroupAccesses,
                        groupMember => groupMember.UserGroupId,
                        access => access.UserGroupId,
                        (_, access) => access.ProjectId);

                projectsQuery = projectsQuery.Where(project =>
                    memberProjectIds.Contains(project.Id)
                    || groupProjectIds.Contains(project.Id));
            }
            else
            {
                return [];
            }
        }

        var projects = await projectsQuery
            .Select(project => new
            {
                project.Id,
                project.Name,
                project.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // The materialized id list becomes the task filter; when it is empty, the task query
        // matches nothing.
        var projectIds = projects.Select(project => project.Id).ToList();
        // A task without a status gets an empty name, which contains none of the completion
        // substrings, so it never counts as completed.
        var tasks = await _dbContext.Tasks
            .AsNoTracking()
            .Where(task => projectIds.Contains(task.ProjectId))
            .Select(task => new
            {
                task.ProjectId,
                task.CreatedAt,
                task.DeadlineAt,
                StatusName = task.Status != null ? task.Status.Name : string.Empty
            })
            .ToListAsync(cancellationToken);

        // Captured once so every overdue check in this call uses the same instant.
        var now = DateTime.UtcNow;
        var result = new List<ProjectTimelineItemDto>(projects.Count);

        foreach (var project in projects)
        {
            // Tasks are matched to each project by scanning the whole in-memory list.
            var projectTasks = tasks.Where(task => task.ProjectId == project.Id).ToList();

            // A project without tasks starts and ends at its creation time and gets the same label
            // as unfinished projects.
            if (projectTasks.Count == 0)
            {
                result.Add(new ProjectTimelineItemDto(
                    project.Id,
                    project.Name,
                    project.CreatedAt,
                    project.CreatedAt,
                    "в работе"));
                continue;
            }

            var minStart = projectTasks.Min(task => task.CreatedAt);
            // A task with no deadline contributes its creation time. For example, a task created
            // on day 1 with a deadline on day 30 and a task created on day 5 with none give start
            // day 1 and end day 30.
            var maxEnd = projectTasks.Max(task => task.DeadlineAt ?? task.CreatedAt);

            // A task counts as completed when its status name contains any of the three
            // substrings, ignoring case.
            var completed = projectTasks.Count(task => task.StatusName.Contains("заверш", StringComparison.OrdinalIgnoreCase)
                                                       || task.StatusName.Contains("done", StringComparison.OrdinalIgnoreCase)
                                                       || task.StatusName.Contains("complete", StringComparison.OrdinalIgnoreCase));
            // Overdue means a deadline strictly before now on a task not counted as completed.
            var overdueExists = projectTasks.Any(task => task.DeadlineAt.HasValue
                                                         && task.DeadlineAt.Value < now
                                                         && !task.StatusName.Contains("заверш", StringComparison.OrdinalIgnoreCase)
                                                         && !task.StatusName.Contains("done", StringComparison.OrdinalIgnoreCase)
                                                         && !task.StatusName.Contains("complete", StringComparison.OrdinalIgnoreCase));

            // Overdue wins. For example, 3 tasks with 2 completed and the third past its deadline
            // get the overdue label, 3 completed get the finished label, and any other mix is in
            // progress.
            var progressState = overdueExists
                ? "просрочен"
                : completed == projectTasks.Count
                    ? "завершен"
                    : "в работе";

            result.Add(new ProjectTimelineItemDto(project.Id, project.Name, minStart, maxEnd, progressState));
        }

        // For projects without tasks, the start date used for ordering is their creation time.
        return result
            .OrderBy(item => item.StartDate)
            .ToList();
    }
}
