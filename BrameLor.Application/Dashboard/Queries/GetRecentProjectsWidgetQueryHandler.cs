/*
 * Returns the signed-in user's most recently created projects for a dashboard widget, as
 * ProjectDto rows. Handle reads the user id from ICurrentUserService, then gathers the ids of
 * projects the user manages and of projects where the user is a member. It merges those ids and
 * loads the matching projects newest first, up to request.Count. A missing user id and any
 * exception both end in an empty result, so a caller cannot tell an error from having no projects.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Dashboard.Queries;

public class GetRecentProjectsWidgetQueryHandler : IRequestHandler<GetRecentProjectsWidgetQuery, IEnumerable<ProjectDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetRecentProjectsWidgetQueryHandler> _logger;

    public GetRecentProjectsWidgetQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetRecentProjectsWidgetQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<IEnumerable<ProjectDto>> Handle(GetRecentProjectsWidgetQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            _logger.LogDebug("GetRecentProjectsWidget - UserId = {UserId}", userId);

            // With no current user there is no id to filter on, so the handler returns an empty
            // sequence instead of querying.
            if (userId == null)
            {
                _logger.LogWarning("GetRecentProjectsWidget - UserId is null, returning empty list");
                return Enumerable.Empty<ProjectDto>();
            }

            // Получаем проекты, где пользователь является менеджером или членом команды
            var managerProjectIds = await _context.Projects
                .Where(p => p.ManagerId == userId.Value)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            var memberProjectIds = await _context.ProjectMembers
                .Where(pm => pm.UserId == userId.Value)
                .Select(pm => pm.ProjectId)
                .ToListAsync(cancellationToken);

            // Union drops duplicates. For example, managed ids [A, B] and member ids [B, C] give
            // [A, B, C], so a project the user both manages and belongs to appears once.
            var allUserProjectIds = managerProjectIds.Union(memberProjectIds).ToList();
            
            _logger.LogDebug("GetRecentProjectsWidget - User project IDs: {ProjectIds}", string.Join(", ", allUserProjectIds));

            // EF Core translates Contains on the in-memory id list into an SQL IN filter. Take
            // runs after the descending sort, so Count = 5 keeps the five newest by CreatedAt. An
            // empty id list yields no rows.
            var projects = await _context.Projects
                .Where(p => allUserProjectIds.Contains(p.Id))
                .OrderByDescending(p => p.CreatedAt)
                .Take(request.Count)
                .Select(p => new ProjectDto
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description,
                    CreatedAt = p.CreatedAt
                })
                .ToListAsync(cancellationToken);

            _logger.LogDebug("GetRecentProjectsWidget - Returning {ProjectCount} projects", projects.Count);
            foreach (var project in projects)
            {
                _logger.LogDebug("GetRecentProjectsWidget - Project: Id={ProjectId}, Name={ProjectName}, CreatedAt={CreatedAt}", project.Id, project.Name, project.CreatedAt);
            }

            return projects;
        }
        catch (Exception ex)
        {
            // Catching Exception also swallows cancellation, which is logged here as an error and
            // returned as an empty list.
            _logger.LogError(ex, "Ошибка при получении недавних проектов");
            return Enumerable.Empty<ProjectDto>();
        }
    }
} 
