/*
 * Updates a checklist item's text and completion flag, looking it up by both item id and checklist
 * id so an item cannot be reached through another checklist. Permission is checked against the
 * task that owns the item's checklist, and then the change is saved. Afterwards, when a user is
 * known, an activity entry and notifications go through the shared checklist helper.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Tasks.Commands;

public record UpdateChecklistItemCommand(Guid ChecklistId, Guid ItemId, string Text, bool IsCompleted) : IRequest;

public class UpdateChecklistItemCommandHandler : IRequestHandler<UpdateChecklistItemCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly MediatR.IMediator _mediator;
    private readonly ILogger<UpdateChecklistItemCommandHandler> _logger;

    public UpdateChecklistItemCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        MediatR.IMediator mediator,
        ILogger<UpdateChecklistItemCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task Handle(UpdateChecklistItemCommand request, CancellationToken cancellationToken)
    {
        // Include loads the parent checklist because its TaskId drives the permission check and
        // its Title goes into the activity entry. A mismatched pair of ids behaves like a missing
        // item and throws NotFoundException.
        var entity = await _context.ChecklistItems
            .Include(ci => ci.Checklist)
            .FirstOrDefaultAsync(
                ci => ci.Id == request.ItemId && ci.ChecklistId == request.ChecklistId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(ChecklistItem), request.ItemId);

        var userId = _currentUserService.UserId;
        // A null user id skips authorization; the update is still saved, without any activity
        // record.
        if (userId is not null)
        {
            var isOwnerOrManager = await _taskAuthorizationService.HasPermissionForTaskAsync(
                userId!.Value, entity.Checklist.TaskId, "Редактирование задач", cancellationToken);
            if (!isOwnerOrManager)
            {
                throw new ForbiddenAccessException();
            }
        }

        // Both fields are overwritten unconditionally, so the caller must send the full item
        // state. Unlike the checklist rename, there is no unchanged check, and the activity is
        // recorded even when nothing differs.
        entity.Title = request.Text;
        entity.IsCompleted = request.IsCompleted;
        await _context.SaveChangesAsync(cancellationToken);

        if (userId is not null)
        {
            // AsNoTracking keeps this read-only task out of the change tracker; Project is
            // included only for its name, which may be null.
            var task = await _context.Tasks
                .AsNoTracking()
                .Include(t => t.Project)
                .FirstOrDefaultAsync(t => t.Id == entity.Checklist.TaskId, cancellationToken);

            // If the task is not found, the saved change stands and nothing is recorded or sent.
            if (task is not null)
            {
                await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                    _context,
                    _statusLookup,
                    _notificationService,
                    _mediator,
                    _logger,
                    entity.Checklist.TaskId,
                    userId.Value,
                    () => TaskActivityWriter.WriteChecklistItemUpdated(
                        _context,
                        entity.Checklist.TaskId,
                        userId.Value,
                        entity.Checklist.Title,
                        request.Text,
                        request.IsCompleted,
                        task.Title,
                        task.Project?.Name),
                    $"Изменён пункт «{request.Text}»",
                    cancellationToken);
            }
        }
    }
}
