/*
 * Records that the current user, as an assignee, has opened a task, and returns the task as a DTO.
 * Handle first checks authentication and the task-viewing permission. It then loads the task and
 * confirms that the caller is one of its assignees. If the opening is already recorded and the
 * task has left the New status, nothing is written. Otherwise TaskAssigneeWorkflow applies the
 * change, the task is saved and mapped, and the status-changed event and the task-updated
 * notification are sent in that order.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Commands;

public class RecordAssigneeTaskOpenedCommandHandler
    : IRequestHandler<RecordAssigneeTaskOpenedCommand, TaskDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    /// <summary>
    /// Turns status ids into status names, because the handler compares names against
    /// TaskStatusNames rather than ids.
    /// </summary>
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IMediator _mediator;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<RecordAssigneeTaskOpenedCommandHandler> _logger;

    public RecordAssigneeTaskOpenedCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IMediator mediator,
        IVFSNotificationService notificationService,
        ILogger<RecordAssigneeTaskOpenedCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _mediator = mediator;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<TaskDto> Handle(RecordAssigneeTaskOpenedCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User is not authenticated");

        if (!await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserId, request.TaskId, "Просмотр задач", cancellationToken))
        {
            throw new ForbiddenAccessException();
        }

        // Assignees are included because the caller's assignee row is looked up in memory below,
        // and the other includes go with the same task object into the DTO mapping and the
        // notifications.
        var task = await _context.Tasks
            .Include(t => t.Assignees)
            .Include(t => t.Auditors)
            .Include(t => t.CreatedBy)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        if (task == null)
        {
            throw new NotFoundException("Task", request.TaskId);
        }

        // Being allowed to view the task is not enough, because only a user listed among its
        // assignees may record the opening.
        var assignee = task.Assignees.FirstOrDefault(a => a.UserId == currentUserId);
        if (assignee == null)
        {
            throw new ForbiddenAccessException("Только исполнитель задачи может зафиксировать открытие.");
        }

        var statusMap = await _statusLookup.GetMapAsync(cancellationToken);
        var oldStatus = statusMap.GetValueOrDefault(task.StatusId);
        // Repeat openings change nothing: if StartedAt is set and the status name is anything but
        // New, the current DTO is returned without saving or notifying. That includes null, which
        // comes back when StatusId is missing from the map. If StartedAt is set but the task is
        // still New, the workflow runs again.
        if (assignee.StartedAt.HasValue && oldStatus != TaskStatusNames.New)
        {
            return await TaskDtoMapper.MapAsync(
                _context,
                task,
                currentUserId,
                cancellationToken,
                _taskAuthorizationService);
        }

        var workflow = await TaskAssigneeWorkflow.ApplyAssigneeOpenedAsync(
            _statusLookup, task, assignee, cancellationToken);

        // The workflow result is kept for the status-changed event, and saving comes before any
        // notification, so nothing is sent if SaveChangesAsync throws.
        task.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);

        var dto = await TaskDtoMapper.MapAsync(
            _context,
            task,
            currentUserId,
            cancellationToken,
            _taskAuthorizationService);

        await TaskWorkflowNotifications.PublishStatusChangedIfNeededAsync(
            _statusLookup, _mediator, _logger, task.Id, task.CreatedById, task.Title, currentUserId, workflow, cancellationToken);

        await TaskWorkflowNotifications.NotifyTaskUpdatedAsync(
            _notificationService, _logger, task, dto, cancellationToken);

        return dto;
    }
}
