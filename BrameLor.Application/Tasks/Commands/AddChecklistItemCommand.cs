/*
 * Adds one item to an existing checklist and returns the new item's Id. The handler loads the
 * checklist without tracking and, when a user id is known, checks that user's permission on the
 * checklist's task. It then places the item after the highest existing Order and saves it. Only
 * after that save, and only for an identified user, does it record the activity and send
 * notifications through TaskChecklistNotificationHelper.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Request naming the target checklist and the item text; the text is stored as the new item's
/// Title.
/// </summary>
public record AddChecklistItemCommand(
    Guid ChecklistId,
    string Text
) : IRequest<Guid>;

public class AddChecklistItemCommandHandler : IRequestHandler<AddChecklistItemCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    private readonly IVFSNotificationService _notificationService;
    private readonly MediatR.IMediator _mediator;
    private readonly ILogger<AddChecklistItemCommandHandler> _logger;

    public AddChecklistItemCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IVFSNotificationService notificationService,
        MediatR.IMediator mediator,
        ILogger<AddChecklistItemCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _notificationService = notificationService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<Guid> Handle(AddChecklistItemCommand request, CancellationToken cancellationToken)
    {
        // Получаем чек-лист
        var checklist = await _context.Checklists.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.ChecklistId, cancellationToken);

        // An unknown checklist id ends the command with NotFoundException before any permission
        // check or database write.
        if (checklist == null)
        {
            throw new NotFoundException("Checklist", request.ChecklistId);
        }

        // Получаем текущего пользователя
        var currentUserId = _currentUserService.UserId;
        // With no user id the permission check is skipped and the item is still added; the
        // activity and notification step further down is skipped for the same reason.
        if (currentUserId.HasValue)
        {
            // Проверяем разрешение на редактирование задачи
            var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserId.Value,
                checklist.TaskId,
                "Создание задач",
                cancellationToken);

            if (!hasPermission)
            {
                throw new ForbiddenAccessException();
            }
        }

        // Получаем максимальный порядок
        var maxOrder = await _context.ChecklistItems
            .Where(item => item.ChecklistId == request.ChecklistId)
            .MaxAsync(item => (int?)item.Order, cancellationToken);

        // Order continues from the largest existing value. The cast to int? makes MaxAsync return
        // null on a checklist with no items instead of throwing, so the first item gets (-1)+1 =
        // 0. With items ordered 0 to 4, the new item gets 4+1 = 5.
        var order = (maxOrder ?? -1) + 1;

        var checklistItem = new ChecklistItem
        {
            ChecklistId = request.ChecklistId,
            Title = request.Text,
            IsCompleted = false,
            Order = order
        };

        // The item is persisted here, before the activity step runs, so it is stored even if
        // nothing is recorded afterwards.
        _context.ChecklistItems.Add(checklistItem);
        await _context.SaveChangesAsync(cancellationToken);

        // Добавление пункта чек-листа.
        if (currentUserId.HasValue)
        {
            // The task is loaded with its Project so the activity entry can carry the task title
            // and project name; if the task is not found, the item stays saved and no activity is
            // written.
            var task = await _context.Tasks.AsNoTracking()
                .Include(t => t.Project)
                .FirstOrDefaultAsync(t => t.Id == checklist.TaskId, cancellationToken);
            if (task != null)
            {
                // The activity writer is passed as a delegate rather than called here, together
                // with a short change summary built from the item text.
                await TaskChecklistNotificationHelper.RecordAndNotifyAsync(
                    _context, _statusLookup, _notificationService, _mediator, _logger,
                    checklist.TaskId, currentUserId.Value,
                    () => TaskActivityWriter.WriteChecklistItemAdded(
                        _context, checklist.TaskId, currentUserId.Value,
                        checklist.Title, request.Text, task.Title, task.Project?.Name),
                    $"Добавлен пункт «{request.Text}»",
                    cancellationToken);
            }
        }

        // The returned Id is that of the saved ChecklistItem.
        return checklistItem.Id;
    }
}
