/*
 * Handles a MediatR request that adds a checklist to an existing task and returns the new
 * checklist's id. The handler checks the current user's permission on the task, loads the task
 * with its project, saves the checklist, then records activity and sends a notification through a
 * shared helper. The permission check and the notification step run only when the current user
 * service supplies a user id; the task lookup and the save run in every call.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Commands;

public class CreateChecklistCommandHandler : IRequestHandler<CreateChecklistCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly IMediator _mediator;
    private readonly Microsoft.Extensions.Logging.ILogger<CreateChecklistCommandHandler> _logger;

    public CreateChecklistCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        IMediator mediator,
        Microsoft.Extensions.Logging.ILogger<CreateChecklistCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }

    /// <summary>
    /// Authorization runs before the task lookup, so a caller without permission gets
    /// ForbiddenAccessException even when the task id does not exist.
    /// </summary>
    public async Task<Guid> Handle(CreateChecklistCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        if (currentUserId.HasValue)
        {
            var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserId.Value, request.TaskId, "Создание задач", cancellationToken);
            if (!hasPermission)
                throw new ForbiddenAccessException();
        }

        // The task is read without tracking because only its title and its project's name are used
        // later. A missing task throws NotFoundException before any checklist is added.
        var task = await _context.Tasks
            .AsNoTracking()
            .Include(t => t.Project)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Task), request.TaskId);

        // The id is generated here, so the handler can return it without reading it back from the
        // database.
        var checklist = new Checklist
        {
            Id = Guid.NewGuid(),
            TaskId = request.TaskId,
            Title = request.Title
        };

        _context.Checklists.Add(checklist);
        // The save completes before the notification step. If that step throws, the checklist
        // stays stored.
        await _context.SaveChangesAsync(cancellationToken);

        if (currentUserId.HasValue)
        {
            // The activity writer is passed as a delegate, so the helper decides when it runs. The
            // message text embeds the checklist title.
            await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                _context, _statusLookup, _notificationService, _mediator, _logger,
                request.TaskId, currentUserId.Value,
                () => TaskActivityWriter.WriteChecklistCreated(_context, request.TaskId, currentUserId.Value,
                    request.Title, task.Title, task.Project?.Name),
                $"Создан чек-лист «{request.Title}»", cancellationToken);
        }

        return checklist.Id;
    }
}
