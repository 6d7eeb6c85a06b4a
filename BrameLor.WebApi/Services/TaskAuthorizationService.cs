using BrameLor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// A task's access and permissions follow its project's (<see cref="IProjectAuthorizationService"/>).
/// Beside them stand the task's own people: its creator holds every permission on it (the creator
/// may always delete, as task creation and the project's task list say), and its assignees,
/// auditors and the members of user groups assigned to it may view it, which lets them open it,
/// comment on it and mark their part done. An unknown task gives false.
/// </summary>
public class TaskAuthorizationService : ITaskAuthorizationService
{
    public const string ViewPermission = "Просмотр задач";

    private readonly IApplicationDbContext _db;
    private readonly IProjectAuthorizationService _projects;

    public TaskAuthorizationService(IApplicationDbContext db, IProjectAuthorizationService projects)
    {
        _db = db;
        _projects = projects;
    }

    public async Task<bool> HasAccessToTaskAsync(long userId, Guid taskId, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken);
        return task != null
            && (task.CreatedById == userId
                || await _projects.HasAccessToProjectAsync(userId, task.ProjectId, cancellationToken)
                || await IsTaskParticipantAsync(userId, taskId, cancellationToken));
    }

    public async Task<bool> HasPermissionForTaskAsync(long userId, Guid taskId, string permissionName, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken);
        if (task == null)
            return false;
        if (task.CreatedById == userId || await _projects.HasPermissionAsync(userId, task.ProjectId, permissionName, cancellationToken))
            return true;
        return permissionName == ViewPermission && await IsTaskParticipantAsync(userId, taskId, cancellationToken);
    }

    private Task<TaskOwner?> FindAsync(Guid taskId, CancellationToken cancellationToken) =>
        _db.Tasks.AsNoTracking().Where(t => t.Id == taskId)
            .Select(t => new TaskOwner(t.ProjectId, t.CreatedById))
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>An assignee (the list or the single legacy one), an auditor, or a member of a group assigned to the task.</summary>
    private Task<bool> IsTaskParticipantAsync(long userId, Guid taskId, CancellationToken cancellationToken) =>
        _db.Tasks.AnyAsync(t => t.Id == taskId
            && (t.AssigneeId == userId
                || t.Assignees.Any(a => a.UserId == userId)
                || t.Auditors.Any(a => a.UserId == userId)
                || _db.TaskGroupAssignments.Any(g => g.TaskId == taskId
                    && _db.UserGroupMembers.Any(m => m.UserGroupId == g.UserGroupId && m.UserId == userId))),
            cancellationToken);

    private sealed record TaskOwner(Guid ProjectId, long CreatedById);
}
