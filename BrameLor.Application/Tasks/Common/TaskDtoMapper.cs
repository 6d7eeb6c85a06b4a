/*
 * Builds a TaskDto from a task entity by merging the assignee rows with the single AssigneeId
 * field and computing the current viewer's permission flags through rule classes and an optional
 * authorization service. Assignees, Auditors and CreatedBy are read straight from the entity with
 * no query, so the caller has to load them beforehand.
 */
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Tasks.Common;

public static class TaskDtoMapper
{
    public static async Task<TaskDto> MapAsync(
        IApplicationDbContext context,
        Domain.Entities.Task task,
        long? currentUserId,
        CancellationToken cancellationToken,
        ITaskAuthorizationService? taskAuthorizationService = null)
    {
        var assigneeIds = task.Assignees.Select(a => a.UserId).ToList();
        // When there are no assignee rows but the single field is set, that ID alone becomes the
        // list; for example, no rows and AssigneeId 7 give [7].
        if (assigneeIds.Count == 0 && task.AssigneeId.HasValue)
        {
            assigneeIds.Add(task.AssigneeId.Value);
        }

        // The single field wins when it is set; otherwise the first collected ID is used, or null
        // when the list is empty.
        var legacyAssigneeId = task.AssigneeId ?? (assigneeIds.Count > 0 ? assigneeIds[0] : null);
        var canRemoveAssignees = false;
        var canChangeTaskStatus = false;
        var canDelete = false;

        // Without a current user, all three flags stay false and none of the rule checks run.
        if (currentUserId.HasValue)
        {
            canRemoveAssignees = await TaskAssigneeRemovalRules.CanRemoveAssigneesAsync(
                context,
                currentUserId.Value,
                task.ProjectId,
                task.CreatedById,
                cancellationToken);

            canChangeTaskStatus = await TaskStatusChangeRules.CanManuallyChangeTaskStatusAsync(
                context,
                currentUserId.Value,
                task.ProjectId,
                task.CreatedById,
                cancellationToken);

            // Delete permission is checked only when a service is supplied; otherwise canDelete
            // stays false even for a known user.
            if (taskAuthorizationService != null)
            {
                canDelete = await taskAuthorizationService.HasPermissionForTaskAsync(
                    currentUserId.Value,
                    task.Id,
                    "Удаление задач",
                    cancellationToken);
            }
        }

        // Progress is mapped from the assignee rows only, so a task known only through the single
        // AssigneeId field gets no progress entry for that user.
        return new TaskDto(
            task.Id,
            task.ProjectId,
            task.ReadableId,
            task.Title,
            task.Description,
            task.StatusId,
            task.PriorityId,
            legacyAssigneeId,
            assigneeIds,
            task.DeadlineAt,
            task.Auditors.Select(a => a.UserId).ToList(),
            task.CreatedById,
            task.CreatedBy?.FullName,
            canRemoveAssignees,
            TaskAssigneeWorkflow.MapAssigneeProgress(task.Assignees),
            canChangeTaskStatus,
            canDelete);
    }
}
