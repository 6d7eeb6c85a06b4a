/*
 * Lists the users assigned to at least one task in a project, using two queries: distinct assignee
 * ids first, then the matching users.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

public record GetTeamMembersQuery(Guid ProjectId) : IRequest<IReadOnlyCollection<TeamMemberDto>>;

public class GetTeamMembersQueryHandler : IRequestHandler<GetTeamMembersQuery, IReadOnlyCollection<TeamMemberDto>>
{
    private readonly IApplicationDbContext _context;

    public GetTeamMembersQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyCollection<TeamMemberDto>> Handle(GetTeamMembersQuery request, CancellationToken cancellationToken)
    {
        // Unassigned tasks are filtered out before Value is read, and Distinct keeps each assignee
        // once however many tasks they hold.
        var assigneeIds = await _context.Tasks
            .Where(t => t.ProjectId == request.ProjectId && t.AssigneeId.HasValue)
            .Select(t => t.AssigneeId.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        return await _context.Users
            .Where(u => assigneeIds.Contains(u.Id))
            .Select(u => new TeamMemberDto(u.Id, u.FullName, "Developer"))
            .ToListAsync(cancellationToken);
    }
}
