/*
 * Loads one user group by id, with its members, project accesses and task assignments, and
 * flattens it into a UserGroupWithMembersDto. The query record carries only the group id, and
 * MediatR hands it to the handler. The handler runs a single EF Core query with eager loads and
 * throws NotFoundException when no group matches. It then builds the member list and the sorted
 * name lists in memory.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Queries;

public record GetUserGroupWithMembersQuery : IRequest<UserGroupWithMembersDto>
{
    public required Guid GroupId { get; init; }
}

public class GetUserGroupWithMembersQueryHandler : IRequestHandler<GetUserGroupWithMembersQuery, UserGroupWithMembersDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetUserGroupWithMembersQueryHandler> _logger;

    public GetUserGroupWithMembersQueryHandler(IApplicationDbContext context, ILogger<GetUserGroupWithMembersQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UserGroupWithMembersDto> Handle(GetUserGroupWithMembersQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📋 Получение группы {GroupId} с участниками", request.GroupId);

        // Each Include/ThenInclude pair loads the related entity whose name or title is read
        // below. AsNoTracking fits because the entities are only read here and nothing is saved.
        var group = await _context.UserGroups
            .Include(g => g.Members)
                .ThenInclude(m => m.User)
            .Include(g => g.ProjectAccesses)
                .ThenInclude(pa => pa.Project)
            .Include(g => g.TaskAssignments)
                .ThenInclude(ta => ta.Task)
            .AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == request.GroupId, cancellationToken);

        // The caller gets NotFoundException, never a null DTO, and the missing id is logged as a
        // warning first.
        if (group == null)
        {
            _logger.LogWarning("⚠️ Группа с ID {GroupId} не найдена", request.GroupId);
            throw new NotFoundException("UserGroup", request.GroupId);
        }

        // ✅ Формируем DTO с полной информацией
        var members = group.Members
            .Select(m => new GroupMemberDto(
                m.UserId,
                m.User?.FullName ?? "Unknown",
                m.User?.Email ?? "",
                m.AddedAt
            ))
            .OrderBy(m => m.FullName)
            .ToList();

        // As with members above, a missing related entity yields "Unknown" instead of failing, so
        // there is one entry per access row. Duplicate names are kept, and the ordering is the
        // default string order.
        var projectAccess = group.ProjectAccesses
            .Select(pa => pa.Project?.Name ?? "Unknown")
            .OrderBy(n => n)
            .ToList();

        var taskAssignments = group.TaskAssignments
            .Select(ta => ta.Task?.Title ?? "Unknown")
            .OrderBy(t => t)
            .ToList();

        // The DTO is positional, so the arguments must follow its constructor order: id, name,
        // description, the two timestamps, then the three lists.
        var result = new UserGroupWithMembersDto(
            group.Id,
            group.Name,
            group.Description,
            group.CreatedAt,
            group.UpdatedAt,
            members,
            projectAccess,
            taskAssignments
        );

        _logger.LogInformation("✅ Группа {GroupName} получена с {MemberCount} участниками", group.Name, members.Count);

        return result;
    }
}
