using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Lists the groups one user is a member of, sorted by name, each with member, project and task
/// counts; a user with no memberships gets an empty list.
/// </summary>
public class GetUserGroupsByUserQueryHandler : IRequestHandler<GetUserGroupsByUserQuery, List<UserGroupDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetUserGroupsByUserQueryHandler> _logger;

    public GetUserGroupsByUserQueryHandler(IApplicationDbContext context, ILogger<GetUserGroupsByUserQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// The counts are part of the projection, so they are computed in the query and the collections
    /// are never loaded; the sort by name comes before the projection, as the database cannot sort
    /// by the projected record.
    /// </summary>
    public async Task<List<UserGroupDto>> Handle(GetUserGroupsByUserQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📋 Получение групп пользователя {UserId}", request.UserId);

        // ✅ Получаем группы через участников (ManyToMany через UserGroupMember)
        var groups = await _context.UserGroupMembers
            .Where(ugm => ugm.UserId == request.UserId)
            .Select(ugm => ugm.UserGroup)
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

        _logger.LogInformation("✅ Пользователь {UserId} состоит в {Count} группах", request.UserId, groups.Count);

        return groups;
    }
}
