/*
 * Returns the members of one project, but only after the current user passes a permission check on
 * that project. The handler reads the caller's id from the current-user service, asks the
 * authorization service about the named permission for the requested project, and only then
 * queries the database. The member rows are shaped and sorted in SQL, then mapped in memory to
 * ProjectMemberDto.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Projects.Queries;

/// <summary>
/// Получает список участников проекта.
/// </summary>
public class GetProjectMembersQueryHandler : IRequestHandler<GetProjectMembersQuery, IReadOnlyCollection<ProjectMemberDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _authorizationService;
    private readonly ILogger<GetProjectMembersQueryHandler> _logger;

    public GetProjectMembersQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        ILogger<GetProjectMembersQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _authorizationService = projectAuthorizationService;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<ProjectMemberDto>> Handle(
        GetProjectMembersQuery request,
        CancellationToken cancellationToken)
    {
        // A caller with no user id is rejected here, before any permission check or database work
        // runs.
        var userId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        // The check is scoped to the requested project id. A false result throws
        // ForbiddenAccessException, so no member data is loaded for that caller.
        if (!await _authorizationService.HasPermissionAsync(userId, request.ProjectId, "Просмотр проектов", cancellationToken))
        {
            throw new ForbiddenAccessException();
        }

        // The read is untracked, and the projection and ordering by full name run in the database.
        // RoleName falls back to the plain Role text when no ProjectRole is linked. A project with
        // no members gives an empty list.
        var members = await _context.ProjectMembers
            .AsNoTracking()
            .Where(pm => pm.ProjectId == request.ProjectId)
            .Select(pm => new
            {
                pm.UserId,
                UserFullName = pm.User.FullName,
                UserEmail = pm.User.Email,
                pm.Role,
                pm.RoleId,
                RoleName = pm.ProjectRole != null ? pm.ProjectRole.Name : pm.Role
            })
            .OrderBy(x => x.UserFullName)
            .ToListAsync(cancellationToken);

        _logger.LogDebug("Загружено {Count} участников проекта {ProjectId}", members.Count, request.ProjectId);

        // The DTO constructor takes email last, so its argument order differs from the anonymous
        // shape above.
        return members.Select(m => new ProjectMemberDto(
            m.UserId,
            m.UserFullName,
            m.Role,
            m.RoleId,
            m.RoleName,
            m.UserEmail
        )).ToList();
    }
}
