/*
 * Notifies each assignee row of the task named in a TaskChecklistChangedEvent, except the user who
 * changed the checklist, naming that user in every notification.
 */
using Microsoft.Extensions.Logging;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Events.TaskManagement;

namespace BrameLor.Application.Communication.EventHandlers;

public class TaskChecklistChangedEventHandler : INotificationHandler<TaskChecklistChangedEvent>
{
    private readonly ICommunicationNotificationService _notificationService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TaskChecklistChangedEventHandler> _logger;

    public TaskChecklistChangedEventHandler(
        ICommunicationNotificationService notificationService,
        IApplicationDbContext context,
        ILogger<TaskChecklistChangedEventHandler> logger)
    {
        _notificationService = notificationService;
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Unlike the other task handlers, nothing is logged on success or when the actor is missing.
    /// </summary>
    public async Task Handle(TaskChecklistChangedEvent notification, CancellationToken cancellationToken)
    {
        try
        {
            var actor = await _context.Users.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == notification.ActorUserId, cancellationToken);
            // An actor id with no user row ends handling silently, so no assignee is notified.
            if (actor == null)
            {
                return;
            }

            // Only TaskAssignees rows are read; the task's creator and auditors are not included,
            // unlike the status-change handler.
            var assignees = await _context.TaskAssignees.AsNoTracking()
                .Where(a => a.TaskId == notification.TaskId)
                .Select(a => a.UserId)
                .ToListAsync(cancellationToken);

            // Sends run one at a time; a thrown send stops the loop, leaving later assignees
            // unnotified, and the catch only logs it.
            foreach (var recipientId in assignees.Where(id => id != notification.ActorUserId))
            {
                await _notificationService.SendTaskChecklistChangedNotificationAsync(
                    notification.TaskId,
                    recipientId,
                    notification.TaskTitle,
                    actor.FullName,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Errors are swallowed, so the event publisher is not told of them.
            _logger.LogError(ex, "Ошибка обработки TaskChecklistChangedEvent для задачи {TaskId}", notification.TaskId);
        }
    }
}
