/*
 * Returns the roles the caller may give to members of one project, sorted by name. The handler
 * first requires a signed-in user with the project-editing permission on that project. It then
 * reads all roles without change tracking. Admin project roles are removed unless
 * ProjectMemberRoleAssignment allows the caller to assign them.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Queries;

public record GetProjectAssignableRolesQuery(Guid ProjectId)
    : IRequest<IReadOnlyCollection<ProjectAssignableRoleDto>>;

public record ProjectAssignableRoleDto(int Id, string Name);

public class GetProjectAssignableRolesQueryHandler
    : IRequestHandler<GetProjectAssignableRolesQuery, IReadOnlyCollection<ProjectAssignableRoleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;

    public GetProjectAssignableRolesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task<IReadOnlyCollection<ProjectAssignableRoleDto>> Handle(
        GetProjectAssignableRolesQuery request,
        CancellationToken cancellationToken)
    {
        // A missing user id fails here, before any permission check or database call, so an
        // unauthenticated caller never reaches the role query.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");
        if (!await _projectAuthorizationService.HasPermissionAsync(currentUserId, request.ProjectId, "Редактирование проектов", cancellationToken))
            throw new ForbiddenAccessException();

        // All roles are sorted by name in the database and reduced to id and name; the admin
        // filter later runs on this loaded list, so the name order carries through to the result.
        var roles = await _context.Roles
            .AsNoTracking()
            .OrderBy(r => r.Name)
            .Select(r => new ProjectAssignableRoleDto(r.Id, r.Name))
            .ToListAsync(cancellationToken);

        var canAssignAdminRoles = await ProjectMemberRoleAssignment.CanAssignAdminProjectRolesAsync(
            _context, currentUserId, request.ProjectId, cancellationToken);

        if (canAssignAdminRoles)
            return roles;

        // Roles are dropped by name only, through IsAdminProjectRole; for example, with four roles
        // of which one is an admin role, three are returned.
        return roles
            .Where(r => !ProjectMemberRoleRules.IsAdminProjectRole(r.Name))
            .ToList();
    }
}
