/*
 * Deletes one checklist item, found by both its item id and its checklist id, after checking that
 * the current user holds the task-deletion permission on the task that owns the checklist. The
 * item is loaded with its checklist so that the task id and both titles are available. The titles
 * are copied out before the item is removed and saved. When a user id exists, the task and its
 * project are then reloaded without tracking. If the task is found,
 * TaskChecklistNotificationHelper.RecordAndNotifyAsync receives a delegate that writes the
 * activity record, plus a message naming the removed item.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DomainTask = BrameLor.Domain.Entities.Task;

namespace BrameLor.Application.Tasks.Commands;

public class DeleteChecklistItemCommandHandler : IRequestHandler<DeleteChecklistItemCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly IMediator _mediator;
    private readonly ILogger<DeleteChecklistItemCommandHandler> _logger;
    
    public DeleteChecklistItemCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        IMediator mediator,
        ILogger<DeleteChecklistItemCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }
    
    public async Task Handle(DeleteChecklistItemCommand request, CancellationToken cancellationToken)
    {
        // Matching on ChecklistId as well as ItemId means an item that exists under a different
        // checklist is reported as not found instead of being deleted.
        var entity = await _context.ChecklistItems
            .Include(ci => ci.Checklist) // Include Checklist to get TaskId
            .FirstOrDefaultAsync(ci => ci.Id == request.ItemId && ci.ChecklistId == request.ChecklistId, cancellationToken);
        
        if (entity == null)
        {
            throw new NotFoundException("ChecklistItem", request.ItemId);
        }

        // Проверка прав: требуется право на удаление задач
        var userId = _currentUserService.UserId;
        // With no user id the permission check is skipped and the delete still proceeds; the
        // activity and notification step further down is skipped in that case too.
        if (userId != null)
        {
            // Permission is checked against the parent task, reached through the included
            // Checklist, using the same permission name as whole-task deletion in
            // DeleteTaskCommandHandler.
            var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
                userId.Value,
                entity.Checklist.TaskId,
                "Удаление задач",
                cancellationToken);

            if (!hasPermission)
            {
                throw new ForbiddenAccessException();
            }
        }
        
        // Сохраняем информацию для логирования
        var itemTitle = entity.Title;
        // These values are captured before Remove and SaveChangesAsync, so the activity record and
        // message can still use them after the row is gone.
        var checklistTitle = entity.Checklist.Title;
        var taskId = entity.Checklist.TaskId;
        
        _context.ChecklistItems.Remove(entity);
        // The deletion is committed here, before any activity or notification work, so an
        // exception in that later step leaves the item already deleted.
        await _context.SaveChangesAsync(cancellationToken);
        
        // Записываем активность и отправляем realtime событие
        if (userId.HasValue)
        {
            // Получаем информацию о задаче для realtime события
            var task = await _context.Tasks
                .AsNoTracking()
                .Include(t => t.Project)
                .FirstOrDefaultAsync(t => t.Id == taskId, cancellationToken);
            
            // If the task cannot be loaded at this point, no activity is written and no
            // notification is sent, though the item stays deleted.
            if (task != null)
            {
                // The activity writer is passed as a lambda rather than called here, so the helper
                // decides when to invoke it; the lambda closes over the titles captured before the
                // delete.
                await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                    _context, _statusLookup, _notificationService, _mediator, _logger,
                    taskId, userId.Value,
                    () => TaskActivityWriter.WriteChecklistItemDeleted(_context, taskId, userId.Value,
                        checklistTitle, itemTitle, task.Title, task.Project?.Name),
                    $"Удалён пункт «{itemTitle}»",
                    cancellationToken);
            }
        }
    }
}
