/*
 * Lets a privileged user set or clear the completion mark of another assignee on a task, and
 * returns the updated task DTO. When the target is the caller, the request is sent again through
 * the mediator as SetAssigneeCompletionCommand, so the self-service handler's rules apply. For any
 * other target, Handle checks the task-viewing permission and loads the task with its project. It
 * then uses the assignee-removal rule as the gate for editing another assignee. Finally it applies
 * the flag through TaskAssigneeWorkflow, writes an activity entry, saves, maps and notifies.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Commands;

public class SetAssigneeCompletionForUserCommandHandler
    : IRequestHandler<SetAssigneeCompletionForUserCommand, TaskDto>
{
    private readonly IMediator _mediator;
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<SetAssigneeCompletionForUserCommandHandler> _logger;

    public SetAssigneeCompletionForUserCommandHandler(
        IMediator mediator,
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        ILogger<SetAssigneeCompletionForUserCommandHandler> logger)
    {
        _mediator = mediator;
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<TaskDto> Handle(SetAssigneeCompletionForUserCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User is not authenticated");

        // For example, caller 42 sending AssigneeUserId 42 takes this branch and never reaches the
        // checks below, while AssigneeUserId 43 goes on.
        if (request.AssigneeUserId == currentUserId)
        {
            // Свой флаг — тот же путь и те же правила, что и у самого исполнителя.
            return await _mediator.Send(
                new SetAssigneeCompletionCommand(request.TaskId, request.IsCompleted),
                cancellationToken);
        }

        if (!await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserId, request.TaskId, "Просмотр задач", cancellationToken))
        {
            throw new ForbiddenAccessException();
        }

        var task = await _context.Tasks
            .Include(t => t.Assignees)
            .Include(t => t.Auditors)
            .Include(t => t.CreatedBy)
            .Include(t => t.Project)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        if (task == null)
        {
            throw new NotFoundException("Task", request.TaskId);
        }

        // The permission to remove assignees also serves as the permission to change another
        // assignee's mark, and it is worked out from the caller, the task's project and its
        // creator.
        var canModifyOtherAssignee = await TaskAssigneeRemovalRules.CanRemoveAssigneesAsync(
            _context,
            currentUserId,
            task.ProjectId,
            task.CreatedById,
            cancellationToken);

        if (!canModifyOtherAssignee)
        {
            throw new ForbiddenAccessException(
                "Отметку «Выполнено» другого исполнителя могут менять только создатель задачи, менеджер проекта, " +
                "участник с ролью Админ/Директор/Менеджер или системный Админ/Директор.");
        }

        // The authorization check runs before the target lookup, so an unauthorized caller gets
        // ForbiddenAccessException even for a user id that is not an assignee. Only an authorized
        // caller reaches NotFoundException, which names the missing user id.
        var assignee = task.Assignees.FirstOrDefault(a => a.UserId == request.AssigneeUserId);
        if (assignee == null)
        {
            throw new NotFoundException("TaskAssignee", request.AssigneeUserId);
        }

        var workflow = await TaskAssigneeWorkflow.ApplyAssigneeCompletionAsync(
            _statusLookup, task, assignee, request.IsCompleted, cancellationToken);

        task.UpdatedAt = DateTime.UtcNow;

        // Here the changed assignee and the acting user are different people, so the activity
        // entry records both ids.
        await TaskActivityWriter.WriteAssigneeCompletionAsync(
            _context, task, request.AssigneeUserId, currentUserId, request.IsCompleted, cancellationToken);

        await _context.SaveChangesAsync(cancellationToken);

        var dto = await TaskDtoMapper.MapAsync(
            _context,
            task,
            currentUserId,
            cancellationToken,
            _taskAuthorizationService);

        // The events are sent after the save, and they carry the acting user's id, not the id of
        // the assignee whose mark changed.
        await TaskWorkflowNotifications.PublishStatusChangedIfNeededAsync(
            _statusLookup, _mediator, _logger, task.Id, task.CreatedById, task.Title, currentUserId, workflow, cancellationToken);

        await TaskWorkflowNotifications.NotifyTaskUpdatedAsync(
            _notificationService, _logger, task, dto, cancellationToken);

        return dto;
    }
}
