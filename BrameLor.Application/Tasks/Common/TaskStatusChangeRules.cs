/*
 * Decides whether a user may manually set a task's status. CanManuallyChangeTaskStatusAsync grants
 * full rights in a fixed order: task creator, holder of a system role, project manager, then a
 * project member whose role name is in ProjectRolesAllowedToChangeStatus.
 * EnsureCanManuallySetStatusAsync first resolves the target status and then runs that check. A
 * user who fails the check may still set any status except those in
 * AssigneeForbiddenManualStatuses.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

public static class TaskStatusChangeRules
{
    /// <summary>
    /// Case-insensitive, so a role name that differs only in letter case still grants rights.
    /// </summary>
    public static readonly HashSet<string> ProjectRolesAllowedToChangeStatus = new(StringComparer.OrdinalIgnoreCase)
    {
        "Админ",
        "Директор",
        "Менеджер",
    };

    public static async Task<bool> CanManuallyChangeTaskStatusAsync(
        IApplicationDbContext context,
        long userId,
        Guid projectId,
        long createdById,
        CancellationToken cancellationToken)
    {
        // This needs no database query, so it runs before the two lookups below.
        if (createdById == userId)
        {
            return true;
        }

        if (await IsSystemPrivilegedAsync(context, userId, cancellationToken))
        {
            return true;
        }

        // The cast to long? makes a missing project yield null, which never equals userId, so the
        // check simply falls through.
        var managerId = await context.Projects
            .AsNoTracking()
            .Where(p => p.Id == projectId)
            .Select(p => (long?)p.ManagerId)
            .FirstOrDefaultAsync(cancellationToken);

        if (managerId == userId)
        {
            return true;
        }

        // Uses the linked project role's name when one exists, otherwise the member's own Role
        // text. If the user is not a member, the result is null and the method returns false.
        var projectRoleName = await context.ProjectMembers
            .AsNoTracking()
            .Where(pm => pm.ProjectId == projectId && pm.UserId == userId)
            .Select(pm => pm.ProjectRole != null ? pm.ProjectRole.Name : pm.Role)
            .FirstOrDefaultAsync(cancellationToken);

        return !string.IsNullOrWhiteSpace(projectRoleName)
               && ProjectRolesAllowedToChangeStatus.Contains(projectRoleName);
    }

    public static async Task EnsureCanManuallySetStatusAsync(
        IApplicationDbContext context,
        long userId,
        Guid projectId,
        long createdById,
        long newStatusId,
        CancellationToken cancellationToken)
    {
        var newStatusName = await context.TaskStatuses
            .AsNoTracking()
            .Where(s => s.Id == newStatusId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(cancellationToken);

        // The status is validated before permissions, so an unknown id gives NotFound even for
        // privileged users.
        if (string.IsNullOrWhiteSpace(newStatusName))
        {
            throw new NotFoundException(nameof(Domain.Entities.TaskStatus), newStatusId);
        }

        if (await CanManuallyChangeTaskStatusAsync(context, userId, projectId, createdById, cancellationToken))
        {
            return;
        }

        // For example, a plain assignee may still move a task to InProgress, but not to OnReview
        // or Completed.
        if (TaskStatusNames.AssigneeForbiddenManualStatuses.Contains(newStatusName))
        {
            throw new ForbiddenAccessException(
                "Исполнитель не может вручную установить статус «На проверке» или «Завершена». " +
                "Отметьте «Выполнено» — при выполнении всех исполнителей статус сменится автоматически.");
        }
    }

    private static async Task<bool> IsSystemPrivilegedAsync(
        IApplicationDbContext context,
        long userId,
        CancellationToken cancellationToken)
    {
        // The system check joins the user's roles to their names and matches three names inline.
        // It does not go through ProjectRolesAllowedToChangeStatus.
        return await context.UserRoles
            .AsNoTracking()
            .Where(ur => ur.UserId == userId)
            .Join(context.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .AnyAsync(name => name == "Админ" || name == "Директор" || name == "Менеджер", cancellationToken);
    }
}
