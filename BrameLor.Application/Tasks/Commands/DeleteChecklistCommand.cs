/*
 * Deletes a checklist by id: it finds the checklist, checks the caller's delete permission on the
 * task that owns it, removes it and saves, then records an activity and sends notifications
 * through a shared helper. The title and task id are copied before the removal so the steps after
 * the save can still use them.
 */
using MediatR;

using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Tasks.Common;

using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Commands;

// Команда на удаление
public record DeleteChecklistCommand(Guid Id) : IRequest<Unit>;

public class DeleteChecklistCommandHandler : IRequestHandler<DeleteChecklistCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly Microsoft.Extensions.Logging.ILogger<DeleteChecklistCommandHandler> _logger;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly MediatR.IMediator _mediator;

    public DeleteChecklistCommandHandler(
        IApplicationDbContext context, 
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        MediatR.IMediator mediator,
        Microsoft.Extensions.Logging.ILogger<DeleteChecklistCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteChecklistCommand request, CancellationToken cancellationToken)
    {
        // FindAsync looks among tracked entities before querying by key; a missing id throws
        // NotFoundException.
        var entity = await _context.Checklists.FindAsync(new object[] { request.Id }, cancellationToken);

        if (entity == null)
        {
            throw new NotFoundException(nameof(Domain.Entities.Checklist), request.Id);
        }

        var userId = _currentUserService.UserId;
        // With no user id, both the permission check and the activity and notification step are
        // skipped, while the delete itself still runs.
        if (userId.HasValue)
        {
            if (!await _taskAuthorizationService.HasPermissionForTaskAsync(userId.Value, entity.TaskId, "Удаление задач", cancellationToken))
                throw new ForbiddenAccessException();
        }

        // Copied before Remove, so the steps after the save do not read the removed entity.
        var checklistTitle = entity.Title;
        var taskId = entity.TaskId;
        _context.Checklists.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken);

        if (userId.HasValue)
        {
            // Loads the task untracked, with its project, for the titles; if the task is not
            // found, the delete still stands but nothing is recorded or sent.
            var task = await _context.Tasks.AsNoTracking()
                .Include(t => t.Project)
                .FirstOrDefaultAsync(t => t.Id == taskId, cancellationToken);
            if (task != null)
            {
                // The activity write is passed as a delegate, together with the message text,
                // rather than written here.
                await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                    _context, _statusLookup, _notificationService, _mediator, _logger,
                    taskId, userId.Value,
                    () => TaskActivityWriter.WriteChecklistDeleted(
                        _context, taskId, userId.Value, checklistTitle,
                        task.Title, task.Project?.Name),
                    $"Удалён чек-лист «{checklistTitle}»",
                    cancellationToken);
            }
        }

        return Unit.Value;
    }
}
