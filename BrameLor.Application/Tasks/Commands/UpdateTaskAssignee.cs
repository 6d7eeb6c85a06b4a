/*
 * Sets or clears the single assignee of a task after an edit-permission check for the current
 * user, then saves. Passing a null AssigneeId removes the assignee.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BrameLor.Application.Tasks.Commands;

public sealed record UpdateTaskAssigneeCommand(
    Guid TaskId,
    long? AssigneeId) : IRequest<Unit>;

public class UpdateTaskAssigneeCommandHandler : IRequestHandler<UpdateTaskAssigneeCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;

    public UpdateTaskAssigneeCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
    }

    public async Task<Unit> Handle(UpdateTaskAssigneeCommand request, CancellationToken cancellationToken)
    {
        // SingleAsync throws InvalidOperationException when no task matches, not the
        // NotFoundException used by the checklist handlers.
        var task = await _context.Tasks.SingleAsync(t => t.Id == request.TaskId, cancellationToken);

        var userId = _currentUserService.UserId;
        // Authorization runs only when a user id is present.
        if (userId is not null)
        {
            var isOwnerOrManager = await _taskAuthorizationService.HasPermissionForTaskAsync(
                userId!.Value, request.TaskId, "Редактирование задач", cancellationToken);
            if (!isOwnerOrManager)
            {
                throw new ForbiddenAccessException();
            }
        }

        // Only the AssigneeId property changes; no activity entry, status event or notification is
        // produced here.
        task.AssigneeId = request.AssigneeId;
        await _context.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
