/*
 * Lets the current user set or clear the completion mark on their own assignment of a task, and
 * returns the updated task DTO. After authentication, the task-viewing permission and the assignee
 * check, a task whose status name is terminal can only be changed by a user who also passes
 * TaskStatusChangeRules for manual status changes. TaskAssigneeWorkflow then applies the flag and
 * gives back a workflow result. An activity entry is written and the task is saved, and then the
 * DTO, the status-changed event and the task-updated notification follow in that order.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Commands;

public class SetAssigneeCompletionCommandHandler
    : IRequestHandler<SetAssigneeCompletionCommand, TaskDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IMediator _mediator;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<SetAssigneeCompletionCommandHandler> _logger;

    public SetAssigneeCompletionCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IMediator mediator,
        IVFSNotificationService notificationService,
        ILogger<SetAssigneeCompletionCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _mediator = mediator;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<TaskDto> Handle(SetAssigneeCompletionCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User is not authenticated");

        if (!await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserId, request.TaskId, "Просмотр задач", cancellationToken))
        {
            throw new ForbiddenAccessException();
        }

        var task = await _context.Tasks
            .Include(t => t.Assignees)
            .Include(t => t.Auditors)
            .Include(t => t.CreatedBy)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        if (task == null)
        {
            throw new NotFoundException("Task", request.TaskId);
        }

        // Only the caller's own assignee row is changed, and a user who can view the task but is
        // not an assignee is rejected.
        var assignee = task.Assignees.FirstOrDefault(a => a.UserId == currentUserId);
        if (assignee == null)
        {
            throw new ForbiddenAccessException("Только исполнитель задачи может отметить выполнение.");
        }

        var statusMap = await _statusLookup.GetMapAsync(cancellationToken);
        // A StatusId missing from the map gives null, and a blank or null name skips the terminal
        // check below, so in that case the assignee alone can change the flag.
        var statusName = statusMap.GetValueOrDefault(task.StatusId);
        if (!string.IsNullOrWhiteSpace(statusName)
            && TaskStatusNames.TerminalStatuses.Contains(statusName))
        {
            // In a terminal status the caller must also pass the manual status-change rule, which
            // is worked out from the caller, the task's project and its creator. Failing it throws
            // with a message that points to the creator or the project manager.
            var canManageTerminalCompletion =
                await TaskStatusChangeRules.CanManuallyChangeTaskStatusAsync(
                    _context,
                    currentUserId,
                    task.ProjectId,
                    task.CreatedById,
                    cancellationToken);
            if (!canManageTerminalCompletion)
            {
                throw new ForbiddenAccessException(
                    "Исполнитель не может менять отметку «Выполнено» для задачи в статусе «Завершена» или «Отклонена». " +
                    "Обратитесь к создателю или менеджеру проекта.");
            }
        }

        var workflow = await TaskAssigneeWorkflow.ApplyAssigneeCompletionAsync(
            _statusLookup, task, assignee, request.IsCompleted, cancellationToken);

        // The current user is passed twice, once as the assignee whose flag changed and once as
        // the actor. The call comes before SaveChangesAsync, so any change it tracks on the
        // context is saved together with the flag.
        await TaskActivityWriter.WriteAssigneeCompletionAsync(
            _context, task, currentUserId, currentUserId, request.IsCompleted, cancellationToken);

        // Notifications run only after the save succeeds, and the workflow result decides whether
        // a status-changed event is published.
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
