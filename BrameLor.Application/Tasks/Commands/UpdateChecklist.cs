/*
 * Renames a checklist in response to a MediatR command, after checking the current user's edit
 * permission on the owning task. The new title is saved first. Afterwards, only when a user is
 * known and the title actually differs, the owning task is loaded read-only and the shared
 * checklist helper records an activity entry and sends notifications. The activity write is passed
 * to the helper as a delegate rather than executed here.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Tasks.Commands;

public record UpdateChecklistCommand(Guid Id, string Title) : IRequest<Unit>;

public class UpdateChecklistCommandHandler : IRequestHandler<UpdateChecklistCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly MediatR.IMediator _mediator;
    private readonly ILogger<UpdateChecklistCommandHandler> _logger;

    public UpdateChecklistCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        MediatR.IMediator mediator,
        ILogger<UpdateChecklistCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateChecklistCommand request, CancellationToken cancellationToken)
    {
        // FindAsync looks up by primary key; an unknown id throws NotFoundException before any
        // change is made.
        var entity = await _context.Checklists
            .FindAsync([request.Id], cancellationToken)
            ?? throw new NotFoundException(nameof(Checklist), request.Id);

        var userId = _currentUserService.UserId;
        // When no user id is available, the permission check is skipped and the rename is still
        // saved, but no activity or notification follows.
        if (userId is not null)
        {
            var isOwnerOrManager = await _taskAuthorizationService.HasPermissionForTaskAsync(
                userId!.Value, entity.TaskId, "Редактирование задач", cancellationToken);
            if (!isOwnerOrManager)
            {
                throw new ForbiddenAccessException();
            }
        }

        // The old title is captured before assignment because the comparison below and the
        // activity text need it after the entity is overwritten.
        var oldTitle = entity.Title;
        entity.Title = request.Title;
        await _context.SaveChangesAsync(cancellationToken);

        // Ordinal comparison: renaming "Plan" to "plan" counts as a change, while resubmitting the
        // same title saves but records nothing.
        if (userId is not null && !string.Equals(oldTitle, request.Title, StringComparison.Ordinal))
        {
            // AsNoTracking keeps this read-only task out of the change tracker; Project is
            // included because its name goes into the activity entry and may be null.
            var task = await _context.Tasks
                .AsNoTracking()
                .Include(t => t.Project)
                .FirstOrDefaultAsync(t => t.Id == entity.TaskId, cancellationToken);

            // If the task is not found, the rename stays saved and nothing is recorded or sent.
            if (task is not null)
            {
                await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                    _context,
                    _statusLookup,
                    _notificationService,
                    _mediator,
                    _logger,
                    entity.TaskId,
                    userId.Value,
                    () => TaskActivityWriter.WriteChecklistRenamed(
                        _context,
                        entity.TaskId,
                        userId.Value,
                        oldTitle,
                        request.Title,
                        task.Title,
                        task.Project?.Name),
                    $"Переименован чек-лист «{oldTitle}» → «{request.Title}»",
                    cancellationToken);
            }
        }

        return Unit.Value;
    }
}
