/*
 * Creates a titled checklist on an existing task and returns the new checklist's Id. The handler
 * confirms that the task exists and, when a user id is known, checks that user's permission on the
 * task before saving the new Checklist. Afterwards, only for an identified user, it reloads the
 * task with its project and hands activity recording and notifications to
 * TaskChecklistNotificationHelper. With no user id, the checklist is still created, but no
 * permission check or activity takes place.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands;

public record CreateChecklistCommand(
    Guid TaskId,
    string Title
) : IRequest<Guid>;

public class CreateChecklistCommandHandler : IRequestHandler<CreateChecklistCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly MediatR.IMediator _mediator;
    private readonly ILogger<CreateChecklistCommandHandler> _logger;

    public CreateChecklistCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        MediatR.IMediator mediator,
        ILogger<CreateChecklistCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<Guid> Handle(CreateChecklistCommand request, CancellationToken cancellationToken)
    {
        // Проверяем существование задачи
        var taskItem = await _context.Tasks.FirstOrDefaultAsync(t => t.Id == request.TaskId);
        // An unknown task id throws NotFoundException and nothing is written.
        if (taskItem == null)
        {
            throw new NotFoundException("Task", request.TaskId);
        }

        // Получаем текущего пользователя
        var currentUserId = _currentUserService.UserId;
        // The permission name checked here is the same one the add-item handler checks for
        // checklist items.
        if (currentUserId.HasValue)
        {
            // Проверяем разрешение на редактирование задачи
            var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserId.Value,
                request.TaskId,
                "Создание задач",
                cancellationToken);

            if (!hasPermission)
            {
                throw new ForbiddenAccessException();
            }
        }

        // Only the task link and the title are set; other Checklist members keep the values the
        // entity gives them.
        var checklist = new Checklist
        {
            TaskId = request.TaskId,
            Title = request.Title
        };

        _context.Checklists.Add(checklist);
        // The checklist is saved before the activity step, so it exists even if that step records
        // nothing.
        await _context.SaveChangesAsync(cancellationToken);

        // Создание чек-листа.
        if (currentUserId.HasValue)
        {
            // The task is read again without tracking and with its Project, because the first load
            // did not include the project; the task title and project name feed the activity
            // entry.
            var taskFull = await _context.Tasks.AsNoTracking()
                .Include(t => t.Project)
                .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);
            if (taskFull != null)
            {
                // As in the add-item handler, the activity writer is passed as a delegate together
                // with a change summary built from the checklist title.
                await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                    _context, _statusLookup, _notificationService, _mediator, _logger,
                    request.TaskId, currentUserId.Value,
                    () => TaskActivityWriter.WriteChecklistCreated(
                        _context, request.TaskId, currentUserId.Value,
                        request.Title, taskFull.Title, taskFull.Project?.Name),
                    $"Создан чек-лист «{request.Title}»",
                    cancellationToken);
            }
        }

        // The returned Id belongs to the saved Checklist.
        return checklist.Id;
    }
}
