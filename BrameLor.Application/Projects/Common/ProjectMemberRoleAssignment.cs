/*
 * Checks whether a user may change project member roles. A role is resolved to its stored name by
 * id, falling back to the name passed in. Only names in ProjectMemberRoleRules.AdminProjectRoles
 * trigger checks. Giving or taking away such a role requires the initiator to hold the system role
 * "Админ" or "Директор", or an admin role in the same project; otherwise ForbiddenAccessException
 * is thrown. Demoting the last project admin fails with InvalidOperationException.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Common;

public static class ProjectMemberRoleAssignment
{
    public static async Task EnsureCanAssignRoleAsync(
        IApplicationDbContext context,
        long initiatorUserId,
        Guid projectId,
        string roleName,
        int roleId,
        CancellationToken cancellationToken)
    {
        // The stored name for roleId wins; roleName is used only when no role with that id exists.
        var targetRoleName = await context.Roles
            .AsNoTracking()
            .Where(r => r.Id == roleId)
            .Select(r => r.Name)
            .FirstOrDefaultAsync(cancellationToken)
            ?? roleName;

        // Non-admin roles need no permission check, so the initiator is not queried.
        if (!ProjectMemberRoleRules.IsAdminProjectRole(targetRoleName))
        {
            return;
        }

        var initiatorIsAdmin = await CanAssignAdminProjectRolesAsync(
            context,
            initiatorUserId,
            projectId,
            cancellationToken);

        if (!initiatorIsAdmin)
        {
            throw new ForbiddenAccessException("Недостаточно прав для назначения роли администратора проекта");
        }
    }

    /// <summary>
    /// Checks the new role first, then guards the current one: if it is an admin role, only an
    /// admin initiator may change it, and a demotion must leave another admin.
    /// </summary>
    public static async Task EnsureCanModifyMemberRoleAsync(
        IApplicationDbContext context,
        long initiatorUserId,
        Guid projectId,
        ProjectMember member,
        string newRoleName,
        int newRoleId,
        CancellationToken cancellationToken)
    {
        await EnsureCanAssignRoleAsync(context, initiatorUserId, projectId, newRoleName, newRoleId, cancellationToken);

        // The linked role's name takes precedence; the plain Role string is used when ProjectRole
        // is null.
        var currentRoleName = member.ProjectRole?.Name ?? member.Role;

        if (!ProjectMemberRoleRules.IsAdminProjectRole(currentRoleName))
        {
            return;
        }

        var initiatorIsAdmin = await CanAssignAdminProjectRolesAsync(
            context,
            initiatorUserId,
            projectId,
            cancellationToken);

        if (!initiatorIsAdmin)
        {
            throw new ForbiddenAccessException("Недостаточно прав для изменения роли администратора проекта");
        }

        var newRoleNameResolved = await context.Roles
            .AsNoTracking()
            .Where(r => r.Id == newRoleId)
            .Select(r => r.Name)
            .FirstOrDefaultAsync(cancellationToken)
            ?? newRoleName;

        if (ProjectMemberRoleRules.IsAdminProjectRole(currentRoleName)
            && !ProjectMemberRoleRules.IsAdminProjectRole(newRoleNameResolved))
        {
            // Stored rows are read, so the count includes the member being demoted, and names are
            // counted in memory with the case-insensitive rule. With two admins the count is 2 and
            // the change passes; with one it is 1 and throws.
            var adminCount = (await context.ProjectMembers
                .AsNoTracking()
                .Where(pm => pm.ProjectId == projectId)
                .Select(pm => pm.ProjectRole != null ? pm.ProjectRole.Name : pm.Role)
                .ToListAsync(cancellationToken))
                .Count(name => ProjectMemberRoleRules.IsAdminProjectRole(name));

            if (adminCount <= 1)
            {
                throw new InvalidOperationException("Невозможно понизить последнего администратора проекта");
            }
        }
    }

    /// <summary>
    /// System admins may act in any project. Otherwise the user's own role in the project decides,
    /// and a non-member gets null, which counts as not admin.
    /// </summary>
    public static async Task<bool> CanAssignAdminProjectRolesAsync(
        IApplicationDbContext context,
        long userId,
        Guid projectId,
        CancellationToken cancellationToken)
    {
        if (await IsSystemAdminAsync(context, userId, cancellationToken))
        {
            return true;
        }

        var roleName = await context.ProjectMembers
            .AsNoTracking()
            .Where(pm => pm.ProjectId == projectId && pm.UserId == userId)
            .Select(pm => pm.ProjectRole != null ? pm.ProjectRole.Name : pm.Role)
            .FirstOrDefaultAsync(cancellationToken);

        return ProjectMemberRoleRules.IsAdminProjectRole(roleName);
    }

    private static async Task<bool> IsSystemAdminAsync(
        IApplicationDbContext context,
        long userId,
        CancellationToken cancellationToken)
    {
        // Matches the two system role names exactly through the user's role links, separately from
        // the case-insensitive set in ProjectMemberRoleRules.
        return await context.UserRoles
            .AsNoTracking()
            .Where(ur => ur.UserId == userId)
            .Join(context.Roles, ur => ur.RoleId, r => r.Id, (_, r) => r.Name)
            .AnyAsync(name => name == "Админ" || name == "Директор", cancellationToken);
    }
}
