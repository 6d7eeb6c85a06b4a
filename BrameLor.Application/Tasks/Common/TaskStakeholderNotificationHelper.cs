/*
 * Collects the user IDs to notify about a task: the supplied creator, every assignee row, the
 * single AssigneeId column and every auditor row, and then removes the acting user. The HashSet
 * drops duplicates, so a user who holds several roles appears once.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Получатели событий задачи: создатель, исполнители, аудиторы, без самого инициатора действия.
/// </summary>
public static class TaskStakeholderNotificationHelper
{
    public static async Task<HashSet<long>> GetRecipientUserIdsAsync(
        IApplicationDbContext context,
        Guid taskId,
        long creatorId,
        long actorUserId,
        CancellationToken cancellationToken)
    {
        // The creator comes from the caller rather than the task row, so it is added even when no
        // task row matches.
        var recipientIds = new HashSet<long> { creatorId };

        var assigneeIds = await context.TaskAssignees
            .AsNoTracking()
            .Where(a => a.TaskId == taskId)
            .Select(a => a.UserId)
            .ToListAsync(cancellationToken);
        foreach (var id in assigneeIds)
        {
            recipientIds.Add(id);
        }

        var legacyAssigneeId = await context.Tasks
            .AsNoTracking()
            .Where(t => t.Id == taskId)
            .Select(t => t.AssigneeId)
            .FirstOrDefaultAsync(cancellationToken);
        if (legacyAssigneeId.HasValue)
        {
            recipientIds.Add(legacyAssigneeId.Value);
        }

        var auditorIds = await context.TaskAuditors
            .AsNoTracking()
            .Where(a => a.TaskId == taskId)
            .Select(a => a.UserId)
            .ToListAsync(cancellationToken);
        foreach (var id in auditorIds)
        {
            recipientIds.Add(id);
        }

        // Removal runs last so the actor is excluded even as creator; creator 5 acting on their
        // own task leaves 5 out.
        recipientIds.Remove(actorUserId);
        return recipientIds;
    }
}
