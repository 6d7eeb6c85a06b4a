/*
 * Tells the creator, assignees and auditors of a task about its old and new status, naming the
 * user who made the change. Recipients go into one set, so each user gets at most one
 * notification, and the changer is removed so they hear nothing about their own change. An unknown
 * changer ends handling with a warning; exceptions are logged and swallowed.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Events.TaskManagement;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Communication.EventHandlers;

/// <summary>
/// Обработчик события изменения статуса задачи
/// </summary>
public class TaskStatusChangedEventHandler : INotificationHandler<TaskStatusChangedEvent>
{
    private readonly ICommunicationNotificationService _notificationService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TaskStatusChangedEventHandler> _logger;

    public TaskStatusChangedEventHandler(
        ICommunicationNotificationService notificationService,
        IApplicationDbContext context,
        ILogger<TaskStatusChangedEventHandler> logger)
    {
        _notificationService = notificationService;
        _context = context;
        _logger = logger;
    }

    public async Task Handle(TaskStatusChangedEvent notification, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "📨 Обработка события TaskStatusChangedEvent: TaskId={TaskId}, {OldStatus} -> {NewStatus}",
            notification.TaskId, notification.OldStatus, notification.NewStatus);

        try
        {
            var changer = await _context.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == notification.ChangedByUserId, cancellationToken);

            if (changer == null)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не найден", notification.ChangedByUserId);
                return;
            }

            // The creator id comes from the event, not a query; assignee and auditor ids are added
            // from their tables. Example: creator 1, assignees {2, 3}, auditors {3, 4} and changer
            // 2 give recipients {1, 3, 4}.
            var recipientIds = new HashSet<long> { notification.CreatorId };

            var assignees = await _context.TaskAssignees
                .AsNoTracking()
                .Where(a => a.TaskId == notification.TaskId)
                .Select(a => a.UserId)
                .ToListAsync(cancellationToken);

            foreach (var id in assignees)
            {
                recipientIds.Add(id);
            }

            var auditors = await _context.TaskAuditors
                .AsNoTracking()
                .Where(a => a.TaskId == notification.TaskId)
                .Select(a => a.UserId)
                .ToListAsync(cancellationToken);

            foreach (var id in auditors)
            {
                recipientIds.Add(id);
            }

            // Removal runs after every source is merged, so the changer is dropped whatever role
            // they hold, even when they are the creator.
            recipientIds.Remove(notification.ChangedByUserId);

            // Sends are sequential; a thrown send skips the remaining recipients and lands in the
            // catch, which only logs.
            foreach (var recipientId in recipientIds)
            {
                await _notificationService.SendTaskStatusChangedNotificationAsync(
                    notification.TaskId,
                    recipientId,
                    notification.TaskTitle,
                    notification.OldStatus,
                    notification.NewStatus,
                    changer.FullName,
                    cancellationToken);
            }

            // The count is the merged set after removal and is zero when the changer was the only
            // participant.
            _logger.LogInformation("✅ Уведомления об изменении статуса задачи отправлены {Count} получателям", recipientIds.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при обработке TaskStatusChangedEvent для задачи {TaskId}", notification.TaskId);
        }
    }
}
