/*
 * Provides two notification steps for task commands: publishing a status-change domain event
 * through MediatR when a workflow result reports a change, and pushing a task-updated message to
 * everyone linked to a task. Both methods catch and log any exception, so a failed lookup, publish
 * or push never fails the caller's already-completed work. Neither method keeps state; callers
 * pass in every service it needs.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using static BrameLor.Application.Tasks.Common.TaskAssigneeWorkflow;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Events.TaskManagement;
using Microsoft.Extensions.Logging;
using MediatR;

namespace BrameLor.Application.Tasks.Commands;

internal static class TaskWorkflowNotifications
{
    public static async Task PublishStatusChangedIfNeededAsync(
        ITaskStatusLookup statusLookup,
        IMediator mediator,
        ILogger logger,
        Guid taskId,
        long creatorId,
        string taskTitle,
        long changedByUserId,
        WorkflowResult workflow,
        CancellationToken cancellationToken)
    {
        // Returns without publishing unless the workflow flagged a change and both status ids are
        // present; a change with either side missing is not published.
        if (!workflow.StatusChanged || workflow.OldStatusId is null || workflow.NewStatusId is null)
        {
            return;
        }

        try
        {
            var map = await statusLookup.GetMapAsync(cancellationToken);
            // Ids absent from the lookup map fall back to the fixed placeholder text rather than
            // failing.
            var oldStatus = map.GetValueOrDefault(workflow.OldStatusId.Value) ?? "Неизвестно";
            var newStatus = map.GetValueOrDefault(workflow.NewStatusId.Value) ?? "Неизвестно";

            await mediator.Publish(
                new TaskStatusChangedEvent
                {
                    TaskId = taskId,
                    CreatorId = creatorId,
                    ChangedByUserId = changedByUserId,
                    TaskTitle = taskTitle,
                    OldStatus = oldStatus,
                    NewStatus = newStatus,
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка публикации TaskStatusChangedEvent для задачи {TaskId}", taskId);
        }
    }

    public static async Task NotifyTaskUpdatedAsync(
        IVFSNotificationService notificationService,
        ILogger logger,
        BrameLor.Domain.Entities.Task task,
        TaskDto dto,
        CancellationToken cancellationToken)
    {
        try
        {
            // A set, so a user who is both creator and assignee, or who is listed in several
            // roles, is notified once. A creator id of zero or less is skipped.
            var recipients = new HashSet<long>();
            if (task.CreatedById > 0)
            {
                recipients.Add(task.CreatedById);
            }

            if (task.AssigneeId.HasValue)
            {
                recipients.Add(task.AssigneeId.Value);
            }

            foreach (var a in task.Assignees.Select(a => a.UserId))
            {
                recipients.Add(a);
            }

            foreach (var a in task.Auditors.Select(a => a.UserId))
            {
                recipients.Add(a);
            }

            await notificationService.NotifyTaskUpdatedAsync(dto, recipients.ToList(), cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка рассылки OnTaskUpdated для задачи {TaskId}", task.Id);
        }
    }
}
