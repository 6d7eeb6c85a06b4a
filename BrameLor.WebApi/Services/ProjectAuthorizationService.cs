using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Project access and permissions from the database. The system roles Админ and Директор may do
/// everything; anyone else reaches a project as its manager, a member, or through a user group.
/// The project's manager holds the project-manager permissions; otherwise a permission comes from
/// the project role of the membership or group access: an administrator project role (the
/// creator's) holds all of them, any other role those in its RolePermissions.
/// </summary>
public class ProjectAuthorizationService : IProjectAuthorizationService
{
    private readonly IApplicationDbContext _db;

    public ProjectAuthorizationService(IApplicationDbContext db) => _db = db;

    public async Task<bool> HasAccessToProjectAsync(long userId, Guid projectId, CancellationToken cancellationToken = default) =>
        await HasSystemAdminRoleAsync(userId, cancellationToken)
        || await _db.Projects.AnyAsync(p => p.Id == projectId && p.ManagerId == userId, cancellationToken)
        || await ProjectRoleIds(userId, projectId).AnyAsync(cancellationToken);

    public async Task<bool> HasPermissionAsync(long userId, Guid projectId, string permissionName, CancellationToken cancellationToken = default)
    {
        if (await HasSystemAdminRoleAsync(userId, cancellationToken))
            return true;

        if (ProjectMemberRoleRules.ProjectManagerPermissions.Contains(permissionName)
            && await _db.Projects.AnyAsync(p => p.Id == projectId && p.ManagerId == userId, cancellationToken))
            return true;

        var roleIds = await ProjectRoleIds(userId, projectId).Distinct().ToListAsync(cancellationToken);
        if (roleIds.Count == 0)
            return false;

        var roleNames = await _db.Roles.Where(r => roleIds.Contains(r.Id)).Select(r => r.Name).ToListAsync(cancellationToken);
        return roleNames.Any(ProjectMemberRoleRules.IsAdminProjectRole)
            || await _db.RolePermissions.AnyAsync(rp => roleIds.Contains(rp.RoleId) && rp.Permission.Name == permissionName, cancellationToken);
    }

    private Task<bool> HasSystemAdminRoleAsync(long userId, CancellationToken cancellationToken) =>
        _db.UserRoles.AnyAsync(ur => ur.UserId == userId && (ur.Role.Name == SystemRoles.Admin || ur.Role.Name == SystemRoles.Director), cancellationToken);

    private IQueryable<int> ProjectRoleIds(long userId, Guid projectId) =>
        _db.ProjectMembers.Where(pm => pm.ProjectId == projectId && pm.UserId == userId).Select(pm => pm.RoleId)
            .Concat(_db.UserGroupMembers.Where(m => m.UserId == userId)
                .Join(_db.ProjectGroupAccesses.Where(a => a.ProjectId == projectId), m => m.UserGroupId, a => a.UserGroupId, (m, a) => a.RoleId));
}
