/*
 * Sends the assignee of a TaskAssignedEvent a notification carrying the full name of the user who
 * assigned the task. Nothing is sent when users assign a task to themselves or when the assigning
 * user is not in the database.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Events.TaskManagement;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Communication.EventHandlers;

/// <summary>
/// Обработчик события назначения задачи
/// </summary>
public class TaskAssignedEventHandler : INotificationHandler<TaskAssignedEvent>
{
    private readonly ICommunicationNotificationService _notificationService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TaskAssignedEventHandler> _logger;

    public TaskAssignedEventHandler(
        ICommunicationNotificationService notificationService,
        IApplicationDbContext context,
        ILogger<TaskAssignedEventHandler> logger)
    {
        _notificationService = notificationService;
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Both early exits return quietly, and the self-assignment check comes first, so that case
    /// needs no database query.
    /// </summary>
    public async Task Handle(TaskAssignedEvent notification, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "📨 Обработка события TaskAssignedEvent: TaskId={TaskId}, AssigneeId={AssigneeId}",
            notification.TaskId, notification.AssigneeId);

        try
        {
            // Не отправляем уведомление, если пользователь назначил задачу сам себе
            if (notification.AssigneeId == notification.AssignedByUserId)
            {
                _logger.LogDebug("ℹ️ Пользователь назначил задачу себе, уведомление не требуется");
                return;
            }

            // Получаем информацию о пользователе, который назначил задачу
            var assignedByUser = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == notification.AssignedByUserId, cancellationToken);

            // Only FullName of the assigning user is used; a null result means the event's
            // AssignedByUserId matches no user row, and the assignee gets nothing.
            if (assignedByUser == null)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не найден", notification.AssignedByUserId);
                return;
            }

            // Создаем уведомление и отправляем его
            await _notificationService.SendTaskAssignedNotificationAsync(
                notification.TaskId,
                notification.AssigneeId,
                notification.TaskTitle,
                assignedByUser.FullName,
                cancellationToken);

            _logger.LogInformation("✅ Уведомление о назначении задачи отправлено пользователю {AssigneeId}", notification.AssigneeId);
        }
        catch (Exception ex)
        {
            // Exceptions from the lookup or the notification service stop here: they are logged
            // and not rethrown, so the code that published the event sees success, unlike
            // DeadlineApproachingEventHandler.
            _logger.LogError(ex, "❌ Ошибка при обработке TaskAssignedEvent для задачи {TaskId}", notification.TaskId);
        }
    }

}
