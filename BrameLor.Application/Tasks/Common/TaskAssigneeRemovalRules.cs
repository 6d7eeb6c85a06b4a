/*
 * Decides whether a user may remove assignees from a task, and raises ForbiddenAccessException
 * when a request would remove someone without that right. EnsureCanRemoveAssigneesAsync first
 * works out which existing assignees are missing from the desired set and only then calls
 * CanRemoveAssigneesAsync, so pure additions need no permission check. The permission check tries
 * the cheapest rule first: task creator, then a system Админ or Директор role, then the project's
 * manager, then the member's project role.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Кто вправе снимать назначения исполнителей с задачи (создатель, менеджер проекта,
/// проектные Админ/Директор/Менеджер, системные Админ/Директор) — общее правило для
/// обновления исполнителей задачи.
/// </summary>
public static class TaskAssigneeRemovalRules
{
    /// <summary>
    /// Matched without regard to letter case against the member's project role name.
    /// </summary>
    public static readonly HashSet<string> ProjectRolesAllowedToRemoveAssignees =
        new(StringComparer.OrdinalIgnoreCase) { "Админ", "Директор", "Менеджер" };

    /// <summary>
    /// Если клиент пытается снять кого-то из текущего набора исполнителей — проверяется право
    /// автора/менеджера/администратора; иначе — <see cref="ForbiddenAccessException"/>.
    /// </summary>
    public static async Task EnsureCanRemoveAssigneesAsync(
        IApplicationDbContext context,
        long userId,
        Guid projectId,
        long createdById,
        IReadOnlySet<long> desiredAssignees,
        IReadOnlySet<long> existingAssignees,
        CancellationToken cancellationToken)
    {
        // Example: existing {1,2}, desired {2,3} leaves {1} to remove, so the check runs; existing
        // {1}, desired {1,2} leaves nothing and returns at once.
        var removing = existingAssignees.Except(desiredAssignees);
        if (!removing.Any()) return;
        // A refusal blocks the whole request, not just the removals within it.
        if (await CanRemoveAssigneesAsync(context, userId, projectId, createdById, cancellationToken)) return;
        throw new ForbiddenAccessException(
            "Снять исполнителя с задачи могут только создатель задачи, назначенный менеджер проекта, участник с проектной ролью Админ/Директор/Менеджер или системный Админ/Директор.");
    }

    public static async Task<bool> CanRemoveAssigneesAsync(
        IApplicationDbContext context,
        long userId,
        Guid projectId,
        long createdById,
        CancellationToken cancellationToken)
    {
        // The creator check needs no query, so it comes first and skips all the database lookups
        // below.
        if (createdById == userId) return true;
        if (await IsSystemAdminOrDirectorAsync(context, userId, cancellationToken)) return true;

        // Назначенный менеджер проекта.
        var managerId = await context.Projects
            .AsNoTracking()
            .Where(p => p.Id == projectId)
            .Select(p => p.ManagerId)
            .FirstOrDefaultAsync(cancellationToken);
        if (managerId == userId) return true;

        // A linked project role's name takes precedence over the member's plain Role text; a user
        // who is not a member of the project yields null.
        var projectRole = await context.ProjectMembers
            .AsNoTracking()
            .Where(pm => pm.ProjectId == projectId && pm.UserId == userId)
            .Select(pm => pm.ProjectRole != null ? pm.ProjectRole.Name : pm.Role)
            .FirstOrDefaultAsync(cancellationToken);

        // Null or blank roles fail; otherwise the name must be one of the three allowed project
        // roles.
        return !string.IsNullOrWhiteSpace(projectRole)
            && ProjectRolesAllowedToRemoveAssignees.Contains(projectRole);
    }

    private static async Task<bool> IsSystemAdminOrDirectorAsync(
        IApplicationDbContext context,
        long userId,
        CancellationToken cancellationToken)
    {
        // Joins the user's role links to role names and succeeds if any of them is Админ or
        // Директор.
        return await context.UserRoles
            .AsNoTracking()
            .Where(ur => ur.UserId == userId)
            .Join(context.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .AnyAsync(name => name == "Админ" || name == "Директор", cancellationToken);
    }
}
