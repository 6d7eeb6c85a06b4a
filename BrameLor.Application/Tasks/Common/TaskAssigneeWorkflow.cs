using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Статус задачи и timestamps ответственных при открытии задачи и смене CompletedAt.
/// </summary>
public static class TaskAssigneeWorkflow
{
    /// <summary>
    /// Marks the assignee as started once, then moves a "Новая" task to "В работе". Any other
    /// status is left as is, and so is a board that has no "В работе" status.
    /// </summary>
    public static async Task<WorkflowResult> ApplyAssigneeOpenedAsync(
        ITaskStatusLookup statusLookup,
        Domain.Entities.Task task,
        TaskAssignee assignee,
        CancellationToken cancellationToken)
    {
        var oldStatusId = task.StatusId;

        // A reopened task keeps the first StartedAt, so repeated opens do not reset it.
        if (!assignee.StartedAt.HasValue)
            assignee.StartedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);

        var map = await statusLookup.GetMapAsync(cancellationToken);
        var current = map.GetValueOrDefault(task.StatusId);
        if (current == TaskStatusNames.New && map.TryGetValueByName(TaskStatusNames.InProgress, out var inProgressId))
        {
            task.StatusId = inProgressId;
            return new WorkflowResult(true, oldStatusId, task.StatusId);
        }

        return new WorkflowResult(false, oldStatusId, task.StatusId);
    }

    /// <summary>
    /// Completing also sets StartedAt if it is missing, so a completed assignee always has both
    /// timestamps. Un-completing clears only CompletedAt.
    /// </summary>
    public static async Task<WorkflowResult> ApplyAssigneeCompletionAsync(
        ITaskStatusLookup statusLookup,
        Domain.Entities.Task task,
        TaskAssignee assignee,
        bool isCompleted,
        CancellationToken cancellationToken)
    {
        var oldStatusId = task.StatusId;

        if (isCompleted)
        {
            if (!assignee.StartedAt.HasValue)
                assignee.StartedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
            assignee.CompletedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        }
        else
            assignee.CompletedAt = null;

        await RecalculateTaskStatusFromAssigneesAsync(statusLookup, task, cancellationToken);

        // StatusChanged is true only when the recalculation actually moved the status.
        // Timestamp-only changes report false.
        return new WorkflowResult(oldStatusId != task.StatusId, oldStatusId, task.StatusId);
    }

    public static async Task<WorkflowResult> RecalculateAfterAssigneeListChangedAsync(
        ITaskStatusLookup statusLookup,
        Domain.Entities.Task task,
        CancellationToken cancellationToken)
    {
        var oldStatusId = task.StatusId;
        await RecalculateTaskStatusFromAssigneesAsync(statusLookup, task, cancellationToken);
        return new WorkflowResult(oldStatusId != task.StatusId, oldStatusId, task.StatusId);
    }

    public static IReadOnlyList<TaskAssigneeProgressDto> MapAssigneeProgress(
        IEnumerable<TaskAssignee> assignees) =>
        assignees.Select(a => new TaskAssigneeProgressDto(a.UserId, a.StartedAt, a.CompletedAt)).ToList();

    /// <summary>
    /// Does nothing if there are no assignees or the status is terminal. When every assignee has
    /// finished, a status from the auto-promote list moves to "На проверке". If any assignee is
    /// unfinished, "На проверке" drops back to "В работе".
    /// </summary>
    private static async System.Threading.Tasks.Task RecalculateTaskStatusFromAssigneesAsync(
        ITaskStatusLookup statusLookup,
        Domain.Entities.Task task,
        CancellationToken cancellationToken)
    {
        var assignees = task.Assignees;
        if (assignees.Count == 0)
            return;

        var map = await statusLookup.GetMapAsync(cancellationToken);
        var currentName = map.GetValueOrDefault(task.StatusId);
        if (!string.IsNullOrWhiteSpace(currentName) &&
            TaskStatusNames.TerminalStatuses.Contains(currentName))
            return;

        // All() is true only when every assignee has CompletedAt. The empty list was already
        // excluded, so it can't promote by default.
        var allCompleted = assignees.All(a => a.CompletedAt.HasValue);

        if (allCompleted &&
            !string.IsNullOrWhiteSpace(currentName) &&
            TaskStatusNames.AutoPromoteToOnReviewFromStatuses.Contains(currentName) &&
            map.TryGetValueByName(TaskStatusNames.OnReview, out var onReviewId))
        {
            task.StatusId = onReviewId;
            return;
        }

        if (!allCompleted &&
            currentName == TaskStatusNames.OnReview &&
            map.TryGetValueByName(TaskStatusNames.InProgress, out var inProgressId))
            task.StatusId = inProgressId;
    }

    public sealed record WorkflowResult(bool StatusChanged, long? OldStatusId, long? NewStatusId);
}
