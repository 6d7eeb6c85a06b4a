using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Lists every user group, sorted by name, each with member, project and task counts.
/// </summary>
public class GetAllUserGroupsQueryHandler : IRequestHandler<GetAllUserGroupsQuery, List<UserGroupDto>>
{
    private readonly IApplicationDbContext _context;

    public GetAllUserGroupsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<UserGroupDto>> Handle(GetAllUserGroupsQuery request, CancellationToken cancellationToken)
    {
        // The counts are translated into the query, so members, accesses and assignments are not
        // loaded. Groups that share a name come back in no fixed order.
        return await _context.UserGroups
            .OrderBy(g => g.Name)
            .Select(g => new UserGroupDto(
                g.Id,
                g.Name,
                g.Description,
                g.Members.Count,
                g.ProjectAccesses.Count,
                g.TaskAssignments.Count,
                g.CreatedAt,
                g.UpdatedAt
            ))
            .ToListAsync(cancellationToken);
    }
}
