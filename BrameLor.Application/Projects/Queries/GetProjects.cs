/*
 * Lists projects with optional name and archive filters and limits the results by the caller's
 * access. The handler builds one untracked IQueryable, adds each filter that was supplied, and
 * then narrows it for users who hold neither system role. It loads the matching rows and maps them
 * to read-only ProjectDto values.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

namespace BrameLor.Application.Projects.Queries;

/// <summary>
/// Each filter is optional. Null means no filtering, and a whitespace-only name is ignored as well.
/// </summary>
public record GetProjectsQuery(string? Name = null, bool? IsArchived = null) : IRequest<IReadOnlyCollection<ProjectDto>>;

public class GetProjectsQueryHandler : IRequestHandler<GetProjectsQuery, IReadOnlyCollection<ProjectDto>>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;

    public GetProjectsQueryHandler(IApplicationDbContext dbContext, ICurrentUserService currentUserService)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
    }

    public async Task<IReadOnlyCollection<ProjectDto>> Handle(GetProjectsQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.Projects
            .AsNoTracking();

        // The database performs the substring match, so its collation decides case sensitivity.
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            query = query.Where(p => p.Name.Contains(request.Name));
        }

        // When IsArchived is null, archived and active projects are both returned.
        if (request.IsArchived.HasValue)
        {
            query = query.Where(p => p.IsArchived == request.IsArchived.Value);
        }

        // Filter by membership for non-admin/director users
        var userId = _currentUserService.UserId;
        // Admin or Director sees every project. Anyone else without a user id sees none.
        if (!SystemRoles.HasAnyRole(_currentUserService.UserRoles, "Админ", "Директор") && !userId.HasValue)
        {
            return [];
        }

        // Both id sources stay as IQueryable and are never loaded, so they become subqueries
        // inside the single SQL statement built below. A project reachable both directly and
        // through a group still appears once, because the condition filters Projects rather than
        // joining rows into it.
        if (!SystemRoles.HasAnyRole(_currentUserService.UserRoles, "Админ", "Директор") && userId.HasValue)
        {
            // Projects where user is a direct member
            var memberProjectIds = _dbContext.ProjectMembers
                .Where(pm => pm.UserId == userId.Value)
                .Select(pm => pm.ProjectId);

            // Projects where user's group has access
            var groupProjectIds = _dbContext.UserGroupMembers
                .Where(ugm => ugm.UserId == userId.Value)
                .Join(_dbContext.ProjectGroupAccesses,
                    ugm => ugm.UserGroupId,
                    pga => pga.UserGroupId,
                    (ugm, pga) => pga.ProjectId);

            query = query.Where(p => memberProjectIds.Contains(p.Id) || groupProjectIds.Contains(p.Id));
        }

        // No ordering is applied, so the result order is whatever the database returns.
        var projects = await query
            .ToListAsync(cancellationToken);

        // Mapping happens in memory after the load. EndDate is always set to null here, whatever
        // the entity holds.
        return projects
            .Select(project => new ProjectDto
            {
                Id = project.Id,
                Name = project.Name,
                Description = project.Description,
                CreatedAt = project.CreatedAt,
                IsArchived = project.IsArchived,
                EndDate = null,
                ManagerId = project.ManagerId
            })
            .ToList()
            .AsReadOnly();
    }
}
