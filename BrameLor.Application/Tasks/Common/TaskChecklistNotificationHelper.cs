/*
 * Saves a checklist-related activity record and then tells other users about the task change
 * through two channels: a realtime task-updated push and a published mediator event.
 * RecordAndNotifyAsync runs the caller's activity callback, commits it, and then hands off to
 * NotifyAfterChecklistChangeAsync, which reloads the task with its project, assignees and
 * auditors. Each channel sits in its own try/catch, so a failure is logged and does not stop the
 * other channel or reach the caller.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Common;

public static class TaskChecklistNotificationHelper
{
    public static async System.Threading.Tasks.Task RecordAndNotifyAsync(
        IApplicationDbContext context,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        IMediator mediator,
        ILogger logger,
        Guid taskId,
        long actorUserId,
        Action writeActivity,
        string? changeSummary,
        CancellationToken cancellationToken)
    {
        // The callback runs before the save so whatever it adds to the context is committed by
        // this same SaveChangesAsync, and notifications only go out after that commit.
        writeActivity();
        await context.SaveChangesAsync(cancellationToken);
        await NotifyAfterChecklistChangeAsync(
            context, statusLookup, notificationService, mediator, logger,
            taskId, actorUserId, changeSummary, cancellationToken);
    }

    public static async System.Threading.Tasks.Task NotifyAfterChecklistChangeAsync(
        IApplicationDbContext context,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        IMediator mediator,
        ILogger logger,
        Guid taskId,
        long actorUserId,
        string? changeSummary,
        CancellationToken cancellationToken)
    {
        // The task is read untracked, so this read adds nothing to the context's change tracking.
        var task = await context.Tasks
            .AsNoTracking()
            .Include(t => t.Project)
            .Include(t => t.Assignees)
            .Include(t => t.Auditors)
            .FirstOrDefaultAsync(t => t.Id == taskId, cancellationToken);

        // If the task no longer exists, the method ends quietly: no push, no event.
        if (task == null)
            return;

        try
        {
            var dto = await TaskDtoMapper.MapAsync(context, task, actorUserId, cancellationToken);
            var recipients = await TaskRealtimeNotificationHelper.GetRecipientUserIdsAsync(
                context, task.ProjectId, taskId, cancellationToken);
            // The actor is dropped from the recipients so the user who made the change gets no
            // push about their own edit.
            recipients.Remove(actorUserId);
            await notificationService.NotifyTaskUpdatedAsync(dto, recipients.ToList(), cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка SignalR OnTaskUpdated после изменения чек-листа задачи {TaskId}", taskId);
        }

        // The event is still published when the push above failed, because that failure was caught
        // and only logged.
        try
        {
            await mediator.Publish(new Domain.Events.TaskManagement.TaskChecklistChangedEvent
            {
                TaskId = taskId,
                ProjectId = task.ProjectId,
                TaskTitle = task.Title,
                ActorUserId = actorUserId,
                ChangeSummary = changeSummary
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка публикации TaskChecklistChangedEvent для задачи {TaskId}", taskId);
        }
    }
}
