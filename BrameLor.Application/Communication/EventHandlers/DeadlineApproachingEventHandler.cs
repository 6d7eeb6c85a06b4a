/*
 * Sends one deadline reminder per recipient of a DeadlineApproachingEvent. Recipients come from
 * the event when it lists any; otherwise ResolveAssigneeIdsAsync reads the task's assignee rows
 * and its own assignee, with the event's AssigneeId as the last fallback. With nobody found it
 * warns and returns. Send failures are logged and rethrown.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Events.TaskManagement;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.EventHandlers;

/// <summary>Рассылка напоминания о приближении дедлайна задачи.</summary>
public class DeadlineApproachingEventHandler : INotificationHandler<DeadlineApproachingEvent>
{
    private readonly ICommunicationNotificationService _notificationService;
    private readonly IApplicationDbContext _db;
    private readonly ILogger<DeadlineApproachingEventHandler> _logger;

    public DeadlineApproachingEventHandler(
        ICommunicationNotificationService notificationService,
        IApplicationDbContext db,
        ILogger<DeadlineApproachingEventHandler> logger)
    {
        _notificationService = notificationService;
        _db = db;
        _logger = logger;
    }

    public async Task Handle(DeadlineApproachingEvent notification, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Обработка DeadlineApproachingEvent: TaskId={TaskId}, Kind={Kind}, Deadline={Deadline}",
            notification.TaskId, notification.Kind, notification.Deadline);

        // Состав исполнителей — из события. Если не указан —
        // разрешаем из БД: основной исполнитель задачи + задачи TaskAssignee.
        HashSet<long> recipientIds;
        // Event ids win whenever the list has an entry; a null or empty list falls to the
        // database. Non-positive ids are dropped and duplicates merge, so [5, 5, 0] gives {5},
        // while [0] gives an empty set without trying the database.
        if (notification.RecipientUserIds is { Count: > 0 })
        {
            recipientIds = notification.RecipientUserIds
                .Where(id => id > 0)
                .ToHashSet();
        }
        else
        {
            recipientIds = await ResolveAssigneeIdsAsync(notification.TaskId, cancellationToken);
            // AssigneeId is read only when the database returned nobody, and only a positive value
            // is added.
            if (recipientIds.Count == 0 &&
                notification.AssigneeId is { } legacyAssigneeId and > 0)
            {
                // Обратная совместимость со старыми payload {AssigneeId} (одно поле).
                recipientIds.Add(legacyAssigneeId);
            }
        }

        if (recipientIds.Count == 0)
        {
            _logger.LogWarning(
                "DeadlineApproachingEvent: у задачи {TaskId} нет исполнителей — уведомление пропущено",
                notification.TaskId);
            return;
        }

        // The helper runs only when the event's Message is null; a supplied message is sent
        // unchanged to every recipient.
        var message = notification.Message
            ?? TaskDeadlineReminderHelper.BuildMessage(
                   notification.Kind, notification.TaskTitle, notification.Deadline);

        try
        {
            // Sends run one at a time; if one throws, earlier users are already notified and later
            // ones are not, so running the handler again for the same event repeats those earlier
            // sends.
            foreach (var userId in recipientIds)
            {
                await _notificationService.SendDeadlineApproachingNotificationAsync(
                    notification.TaskId,
                    userId,
                    notification.TaskTitle,
                    notification.Deadline,
                    notification.Kind,
                    message,
                    cancellationToken);

                _logger.LogInformation(
                    "Напоминание о дедлайне (Kind={Kind}) отправлено пользователю {UserId} по задаче {TaskId}",
                    notification.Kind, userId, notification.TaskId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Ошибка при обработке DeadlineApproachingEvent для задачи {TaskId} — пробрасываем для отката резерва",
                notification.TaskId);
            // Пробрасываем исключение, чтобы вызывающий код мог повторить рассылку.
            throw;
        }
    }

    /// <summary>Исполнители из БД: основной исполнитель задачи + задачи TaskAssignee.</summary>
    private async Task<HashSet<long>> ResolveAssigneeIdsAsync(Guid taskId, CancellationToken cancellationToken)
    {
        // Both queries are read-only, and the set merges row ids with the task's own AssigneeId so
        // nobody is counted twice: rows {7, 9} and AssigneeId 7 give {7, 9}. A missing task or a
        // null or non-positive AssigneeId leaves just the row ids.
        var assigneeIds = await _db.TaskAssignees.AsNoTracking()
            .Where(a => a.TaskId == taskId)
            .Select(a => a.UserId)
            .ToListAsync(cancellationToken);

        var set = new HashSet<long>(assigneeIds);

        var taskAssigneeId = await _db.Tasks.AsNoTracking()
            .Where(t => t.Id == taskId)
            .Select(t => t.AssigneeId)
            .FirstOrDefaultAsync(cancellationToken);

        if (taskAssigneeId is { } id and > 0)
            set.Add(id);

        return set;
    }
}
