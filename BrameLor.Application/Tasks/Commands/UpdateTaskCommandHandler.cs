/*
 * Applies an edit to an existing task. It loads the task with its project, auditors, assignees and
 * creator, checks the caller's edit right, overwrites the scalar fields, and reconciles the
 * assignee and auditor rows with the requested sets. Assignee changes go through
 * ApplyAssigneeDiffAsync, which checks that new users exist and then queues row removals and
 * additions on the shared context. The activity diff is written and everything is committed by one
 * SaveChangesAsync call before any notification is sent. Field-change messages, assignment events
 * and the task-updated broadcast then follow inside catch blocks that log failures, and the
 * status-changed event comes last.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Events.TaskManagement;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Commands;

public class UpdateTaskCommandHandler : IRequestHandler<UpdateTaskCommand, Unit>
{
    /// <summary>
    /// The single unit of work for the request: every tracked change made below is committed by the
    /// one SaveChangesAsync call in Handle.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ITaskStatusLookup _statusLookup;
    /// <summary>
    /// Publishes one TaskAssignedEvent per newly added assignee and is passed on to the
    /// status-change publisher.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly ILogger<UpdateTaskCommandHandler> _logger;
    private readonly IVFSNotificationService _notificationService;
    /// <summary>
    /// Sends one field-change message per recipient, while _notificationService sends the broadcast
    /// carrying the mapped task DTO.
    /// </summary>
    private readonly ICommunicationNotificationService _communicationNotifications;

    public UpdateTaskCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ITaskStatusLookup statusLookup,
        IMediator mediator,
        ILogger<UpdateTaskCommandHandler> logger,
        IVFSNotificationService notificationService,
        ICommunicationNotificationService communicationNotifications)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _statusLookup = statusLookup;
        _mediator = mediator;
        _logger = logger;
        _notificationService = notificationService;
        _communicationNotifications = communicationNotifications;
    }

    public async Task<Unit> Handle(UpdateTaskCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("UpdateTaskCommandHandler: Processing request for task {TaskId}", request.Id);
        
        // Логируем полученную дату для отладки
        if (request.DeadlineAt.HasValue)
        {
            _logger.LogInformation("UpdateTaskCommandHandler: DeadlineAt from request - Value: {Value}, Kind: {Kind}", 
                request.DeadlineAt.Value, request.DeadlineAt.Value.Kind);
        }

        // The includes are needed below: Auditors and Assignees are diffed in memory, CreatedBy's
        // id feeds the rules and recipients, and Project supplies ManagerId for the broadcast
        // audience.
        var entity = await _context.Tasks
            .Include(t => t.Project)
            .Include(t => t.Auditors)
            .Include(t => t.Assignees)
            .Include(t => t.CreatedBy)
            .FirstOrDefaultAsync(t => t.Id == request.Id, cancellationToken);

        if (entity == null)
        {
            throw new NotFoundException("Task", request.Id);
        }

        // Проверка прав на редактирование задачи
        var currentUserIdForAuth = _currentUserService.UserId;
        // Without a current user id, the permission check and the manual status rule are both
        // skipped. The assignee and auditor branches still demand a user and throw
        // UnauthorizedAccessException, and the history and notifications are skipped.
        if (currentUserIdForAuth.HasValue)
        {
            var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
                currentUserIdForAuth.Value,
                entity.Id,
                "Редактирование задач",
                cancellationToken);

            if (!hasPermission)
            {
                throw new ForbiddenAccessException();
            }
        }

        // Сохраняем старые значения для истории
        var oldValues = new
        {
            Title = entity.Title,
            Description = entity.Description,
            AssigneeId = entity.AssigneeId,
            StatusId = entity.StatusId,
            PriorityId = entity.PriorityId,
            DeadlineAt = entity.DeadlineAt
        };

        // Обновляем поля
        entity.Title = request.Title;
        // Title and Description are overwritten unconditionally, so a null Description clears the
        // stored text.
        entity.Description = request.Description;
        // The status rule runs only when the status actually changes. If it throws,
        // SaveChangesAsync is never reached, so the edits already made in memory are not
        // persisted.
        if (request.StatusId != entity.StatusId && currentUserIdForAuth.HasValue)
        {
            await TaskStatusChangeRules.EnsureCanManuallySetStatusAsync(
                _context,
                currentUserIdForAuth.Value,
                entity.ProjectId,
                entity.CreatedById,
                request.StatusId,
                cancellationToken);
        }

        // StatusId and PriorityId are copied even when unchanged, and PriorityId gets no rule
        // check here.
        entity.StatusId = request.StatusId;
        entity.PriorityId = request.PriorityId;
        
        // Важно: все даты должны быть в UTC для PostgreSQL
        // HTML5 datetime-local отправляет локальное время (DateTimeKind.Unspecified)
        if (request.DeadlineAt.HasValue)
        {
            // This block runs only for a non-null deadline. When DeadlineAt is null, the entity
            // keeps its previous deadline, so this command cannot clear it.
            var deadlineAt = request.DeadlineAt.Value;
            _logger.LogInformation("UpdateTaskCommandHandler: Processing DeadlineAt - Original: {Original}, Kind: {Kind}", 
                deadlineAt, deadlineAt.Kind);
            
            // Unspecified carries no zone and is kept as UTC, as the client sends its deadlines, so
            // the server's own time zone never shifts it.
            if (deadlineAt.Kind == DateTimeKind.Unspecified)
            {
                // Если дата без информации о часовом поясе, считаем её UTC
                entity.DeadlineAt = DateTime.SpecifyKind(deadlineAt, DateTimeKind.Utc);
                _logger.LogInformation("UpdateTaskCommandHandler: Converted Unspecified to UTC: {Converted}", entity.DeadlineAt);
            }
            else if (deadlineAt.Kind == DateTimeKind.Local)
            {
                // Local values are shifted by the server's offset. For example, 12:00 Local on a
                // server at UTC+3 is stored as 09:00 UTC.
                entity.DeadlineAt = deadlineAt.ToUniversalTime();
                _logger.LogInformation("UpdateTaskCommandHandler: Converted Local to UTC: {Converted}", entity.DeadlineAt);
            }
            else
            {
                // Уже UTC
                entity.DeadlineAt = deadlineAt;
                _logger.LogInformation("UpdateTaskCommandHandler: Using UTC as is: {UTC}", entity.DeadlineAt);
            }
        }
        // PriorityId обновляется через entity.PriorityId = request.PriorityId (см. выше)
        
        List<long>? assigneesBefore = null;
        // Both lists stay null when neither assignee field is given, and are passed to
        // TaskActivityWriter that way.
        List<long>? assigneesAfter = null;
        // Holds the ids that receive a TaskAssignedEvent after the save.
        var newlyAddedAssigneeIds = new List<long>();

        // Обработка множественных исполнителей
        if (request.AssigneeIds != null)
        {
            // Множественные исполнители (новый формат)
            var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User is not authenticated");
            // Example: the task has rows for 5 and 7 and the request sends [7, 9, 9]. Then desired
            // is {7, 9} and existing is {5, 7}, so the diff removes 5 and adds 9.
            var desiredAssignees = request.AssigneeIds.Distinct().ToHashSet();
            var existingAssignees = entity.Assignees.Select(a => a.UserId).ToHashSet();
            
            // Добавляем основного исполнителя из старого формата, если он есть
            if (entity.AssigneeId.HasValue)
            {
                // The scalar AssigneeId counts as an existing assignee even without a TaskAssignee
                // row; if it is dropped, the removal loop in ApplyAssigneeDiffAsync finds no row
                // for it and skips it.
                existingAssignees.Add(entity.AssigneeId.Value);
            }

            // The snapshot is taken before the diff so the history records the prior set, sorted
            // ascending for a stable comparison.
            assigneesBefore = existingAssignees.OrderBy(x => x).ToList();

            // Removal rights are checked before any row is queued, so a refusal throws before this
            // branch touches the context.
            await TaskAssigneeRemovalRules.EnsureCanRemoveAssigneesAsync(
                _context,
                currentUserId,
                entity.ProjectId,
                entity.CreatedById,
                desiredAssignees,
                existingAssignees,
                cancellationToken);

            var diffAdded = await ApplyAssigneeDiffAsync(entity, desiredAssignees, existingAssignees, currentUserId, cancellationToken);
            newlyAddedAssigneeIds.AddRange(diffAdded);
            // Because assigneesAfter is sorted ascending, the scalar AssigneeId set next becomes
            // the smallest id, not the first one in request order. In the example above it becomes
            // 7, and an empty list sets it to null.
            assigneesAfter = desiredAssignees.OrderBy(x => x).ToList();

            // Устанавливаем основного исполнителя (первый из списка)
            entity.AssigneeId = assigneesAfter.Count > 0 ? assigneesAfter[0] : null;
            // Called in both branches only after the diff has been queued and AssigneeId has been
            // set.
            await TaskAssigneeWorkflow.RecalculateAfterAssigneeListChangedAsync(_statusLookup, entity, cancellationToken);
        }
        else if (request.AssigneeId.HasValue)
        {
            // Обратная совместимость: старый формат с одним исполнителем
            var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User is not authenticated");
            
            // In this legacy path the names are reversed: existingAssignees holds the requested
            // target and desiredAssignees holds the task's current set. Both calls below pass them
            // as target then current, as the first branch does, so the task ends with exactly one
            // assignee. Example: current {2, 3} with request 4 removes 2 and 3 and adds 4.
            var existingAssignees = new HashSet<long> { request.AssigneeId.Value };
            var desiredAssignees = entity.Assignees.Select(a => a.UserId).ToHashSet();
            
            // Если был только старый AssigneeId, добавляем его
            if (entity.AssigneeId.HasValue)
            {
                desiredAssignees.Add(entity.AssigneeId.Value);
            }

            // The before snapshot is the current set, which this branch keeps in desiredAssignees.
            assigneesBefore = desiredAssignees.OrderBy(x => x).ToList();

            await TaskAssigneeRemovalRules.EnsureCanRemoveAssigneesAsync(
                _context,
                currentUserId,
                entity.ProjectId,
                entity.CreatedById,
                existingAssignees,
                desiredAssignees,
                cancellationToken);

            var diffAdded = await ApplyAssigneeDiffAsync(entity, existingAssignees, desiredAssignees, currentUserId, cancellationToken);
            newlyAddedAssigneeIds.AddRange(diffAdded);
            // The scalar is set to the requested id, matching the single row the diff leaves.
            entity.AssigneeId = request.AssigneeId.Value; // Обновляем старое поле
            assigneesAfter = existingAssignees.OrderBy(x => x).ToList();
            await TaskAssigneeWorkflow.RecalculateAfterAssigneeListChangedAsync(_statusLookup, entity, cancellationToken);
        }

        List<long>? auditorsBefore = null;
        List<long>? auditorsAfter = null;

        if (request.AuditorIds != null)
        {
            var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User is not authenticated");
            // The creator's id is filtered out, so passing it never makes the creator an auditor.
            // An existing auditor row for the creator is scheduled for removal.
            var desiredAssignees = request.AuditorIds
                .Where(id => id != entity.CreatedById)
                .Distinct()
                .ToHashSet();

            var existingAssignees = entity.Auditors.Select(a => a.UserId).ToHashSet();

            auditorsBefore = existingAssignees.OrderBy(x => x).ToList();

            // Example: auditors {3, 8} and request [8, 11, creator] give desired {8, 11}, toRemove
            // [3] and toAdd [11].
            var toRemove = existingAssignees.Except(desiredAssignees).ToList();
            var toAdd = desiredAssignees.Except(existingAssignees).ToList();

            // Removal rights are checked only when something is actually removed. Adding auditors
            // needs no extra right beyond the edit permission.
            if (toRemove.Count > 0 &&
                !await TaskAssigneeRemovalRules.CanRemoveAssigneesAsync(
                    _context,
                    currentUserId,
                    entity.ProjectId,
                    entity.CreatedById,
                    cancellationToken))
            {
                throw new ForbiddenAccessException(
                    "Снять аудитора с задачи могут только создатель задачи, назначенный менеджер проекта, " +
                    "участник с проектной ролью Админ/Директор/Менеджер или системный Админ/Директор.");
            }

            if (toAdd.Count > 0)
            {
                // One query finds which new ids exist, and the first absent id throws
                // NotFoundException before any auditor row is queued.
                var existingUserIds = await _context.Users
                    .AsNoTracking()
                    .Where(u => toAdd.Contains(u.Id))
                    .Select(u => u.Id)
                    .ToListAsync(cancellationToken);

                foreach (var missingId in toAdd.Except(existingUserIds))
                {
                    throw new NotFoundException("User", missingId);
                }
            }

            foreach (var removeUserId in toRemove)
            {
                // First cannot fail here, because every id in toRemove was taken from
                // entity.Auditors.
                var assigneeToRemove = entity.Auditors.First(a => a.UserId == removeUserId);
                _context.TaskAuditors.Remove(assigneeToRemove);
            }

            foreach (var userId in toAdd)
            {
                // New rows are only queued on the context and are written by the single
                // SaveChangesAsync below.
                _context.TaskAuditors.Add(new BrameLor.Domain.Entities.TaskAuditor
                {
                    TaskId = entity.Id,
                    UserId = userId,
                    AssignedById = currentUserId,
                    AssignedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
                });
            }

            auditorsAfter = desiredAssignees.OrderBy(x => x).ToList();
        }

        // История и сохранение ДО рассылки:
        // клиент получает FeedUpdated и сразу перезапрашивает ленту — при COMMIT до мутации лога лента пустая.
        var oldStatusId = oldValues.StatusId;
        // The acting user id gates the history, the field-change messages, the assignment events
        // and the status-changed event below.
        var actingUserIdForStatus = _currentUserService.UserId;
        if (actingUserIdForStatus.HasValue)
        {
            // Receives the values captured before editing and the sorted before/after lists. A
            // list stays null when the request did not touch it.
            await TaskActivityWriter.WriteUpdateDiffAsync(
                _context,
                _statusLookup,
                entity,
                actingUserIdForStatus.Value,
                oldValues.Title,
                oldValues.Description,
                oldValues.StatusId,
                oldValues.PriorityId,
                oldValues.DeadlineAt,
                assigneesBefore,
                assigneesAfter,
                auditorsBefore,
                auditorsAfter,
                cancellationToken);
        }

        // The one commit for the whole command: scalar edits, assignee and auditor rows and
        // history are persisted together, and every notification below runs after it.
        await _context.SaveChangesAsync(cancellationToken);

        if (actingUserIdForStatus.HasValue)
        {
            // Failures up to the catch are logged and swallowed, so a messaging error never fails
            // the request or undoes the saved update.
            try
            {
                var fieldLabels = new List<string>();
                if (!string.Equals(oldValues.Title, entity.Title, StringComparison.Ordinal))
                {
                    fieldLabels.Add("название");
                }

                // Null and empty descriptions compare as equal, so moving between them sends no
                // message.
                if (!string.Equals(
                        oldValues.Description ?? string.Empty,
                        entity.Description ?? string.Empty,
                        StringComparison.Ordinal))
                {
                    fieldLabels.Add("описание");
                }

                // Only title, description and deadline produce a field-change message. Status,
                // priority, assignee and auditor changes are not listed here.
                if (oldValues.DeadlineAt != entity.DeadlineAt)
                {
                    fieldLabels.Add("срок выполнения");
                }

                if (fieldLabels.Count > 0)
                {
                    var actor = await _context.Users
                        .AsNoTracking()
                        .FirstOrDefaultAsync(u => u.Id == actingUserIdForStatus.Value, cancellationToken);
                    // Falls back to a fixed label when the actor row is not found.
                    var actorName = actor?.FullName ?? "Пользователь";
                    var fieldLabel = string.Join(", ", fieldLabels);
                    // The helper is given the actor id along with the task and creator. Each
                    // returned recipient gets one message carrying all the changed labels joined
                    // by commas.
                    var fieldChangeRecipients = await TaskStakeholderNotificationHelper.GetRecipientUserIdsAsync(
                        _context,
                        entity.Id,
                        entity.CreatedById,
                        actingUserIdForStatus.Value,
                        cancellationToken);
                    foreach (var recipientUserId in fieldChangeRecipients)
                    {
                        await _communicationNotifications.SendTaskFieldChangedNotificationAsync(
                            entity.Id,
                            recipientUserId,
                            entity.Title,
                            actorName,
                            fieldLabel,
                            cancellationToken);
                    }
                }
            }
            catch (Exception notifyEx)
            {
                _logger.LogError(notifyEx, "❌ Ошибка уведомлений об изменении полей задачи {TaskId}", entity.Id);
            }
        }

        // Отправляем событие TaskAssignedEvent для каждого нового исполнителя
        if (newlyAddedAssigneeIds.Count > 0)
        {
            var currentUserId = _currentUserService.UserId;
            if (currentUserId.HasValue)
            {
                // Distinct removes repeated ids, and each event is published in its own try so one
                // failing handler does not stop the rest.
                foreach (var assigneeIdFromList in newlyAddedAssigneeIds.Distinct())
                {
                    try
                    {
                        _logger.LogInformation(
                            "📨 Публикация TaskAssignedEvent после UpdateTask: TaskId={TaskId}, AssigneeId={AssigneeId}",
                            entity.Id,
                            assigneeIdFromList);
                        await _mediator.Publish(new TaskAssignedEvent
                        {
                            TaskId = entity.Id,
                            AssigneeId = assigneeIdFromList,
                            AssignedByUserId = currentUserId.Value,
                            TaskTitle = entity.Title
                        }, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "❌ Ошибка TaskAssignedEvent для задачи {TaskId}, исполнитель {AssigneeId}",
                            entity.Id,
                            assigneeIdFromList);
                    }
                }
            }
        }

        // VFS-рассылка OnTaskUpdated выполняется ПОСЛЕ SaveChangesAsync, чтобы
        // TaskDtoMapper.MapAsync видел финальное состояние задачи.
        // Собираем единое множество получателей: участники проекта, менеджер, создатель,
        // исполнители и аудиторы задачи.
        try
        {
            // The broadcast audience is the union of project members, the project manager, the
            // creator, the scalar assignee, and the assignee and auditor rows. The HashSet removes
            // overlaps.
            var recipients = await _context.ProjectMembers
                .AsNoTracking()
                .Where(m => m.ProjectId == entity.ProjectId)
                .Select(m => m.UserId)
                .ToListAsync(cancellationToken);

            var allRecipients = new HashSet<long>(recipients);
            if (entity.Project != null)
            {
                allRecipients.Add(entity.Project.ManagerId);
            }
            allRecipients.Add(entity.CreatedById);
            if (entity.AssigneeId.HasValue)
            {
                allRecipients.Add(entity.AssigneeId.Value);
            }

            // The rows are read back after SaveChangesAsync, so they reflect the committed
            // assignee and auditor rows.
            var currentAssignees = await _context.TaskAssignees
                .AsNoTracking()
                .Where(a => a.TaskId == entity.Id)
                .Select(a => a.UserId)
                .ToListAsync(cancellationToken);
            foreach (var id in currentAssignees)
            {
                allRecipients.Add(id);
            }

            var currentAuditors = await _context.TaskAuditors
                .AsNoTracking()
                .Where(a => a.TaskId == entity.Id)
                .Select(a => a.UserId)
                .ToListAsync(cancellationToken);
            foreach (var id in currentAuditors)
            {
                allRecipients.Add(id);
            }

            // The DTO is mapped after the save so it shows the final state, using the acting user
            // id, which may be null.
            var updatedTaskDto = await TaskDtoMapper.MapAsync(_context, entity, actingUserIdForStatus, cancellationToken, _taskAuthorizationService);
            await _notificationService.NotifyTaskUpdatedAsync(updatedTaskDto, allRecipients, cancellationToken);
        }
        catch (Exception notifyEx)
        {
            _logger.LogError(notifyEx, "❌ Ошибка при рассылке OnTaskUpdated для задачи {TaskId}", entity.Id);
        }

        // Compares the status captured before editing with the value now on the entity, whatever
        // step in this method set it.
        if (oldStatusId != entity.StatusId)
        {
            var actingUserId = actingUserIdForStatus;
            if (actingUserId.HasValue)
            {
                // A workflow result is built from the old and new status ids for the shared
                // publisher. Unlike the steps above, this call is not wrapped in a try block.
                var workflow = new TaskAssigneeWorkflow.WorkflowResult(
                    true,
                    oldStatusId,
                    entity.StatusId);
                await TaskWorkflowNotifications.PublishStatusChangedIfNeededAsync(
                    _statusLookup,
                    _mediator,
                    _logger,
                    entity.Id,
                    entity.CreatedById,
                    entity.Title,
                    actingUserId.Value,
                    workflow,
                    cancellationToken);
            }
        }

        return Unit.Value;
    }

    /// <summary>Синхронизирует строки исполнителей (<see cref="IApplicationDbContext.TaskAssignees"/>) с желаемым набором и возвращает добавленных.</summary>
    private async Task<IReadOnlyList<long>> ApplyAssigneeDiffAsync(
        BrameLor.Domain.Entities.Task entity,
        HashSet<long> desired,
        HashSet<long> existing,
        long assignedByUserId,
        CancellationToken cancellationToken)
    {
        // Because both inputs are sets, each id appears at most once in toRemove or toAdd, and an
        // id present in both sets is left untouched.
        var toRemove = existing.Except(desired).ToList();
        var toAdd = desired.Except(existing).ToList();

        if (toAdd.Count > 0)
        {
            // All new ids are checked before anything is queued, so the first missing user throws
            // NotFoundException and this method leaves the context unchanged.
            var existingUserIds = await _context.Users
                .AsNoTracking()
                .Where(u => toAdd.Contains(u.Id))
                .Select(u => u.Id)
                .ToListAsync(cancellationToken);

            foreach (var missingId in toAdd.Except(existingUserIds))
            {
                throw new NotFoundException("User", missingId);
            }
        }

        foreach (var removeUserId in toRemove)
        {
            // An id with no loaded assignee row is skipped instead of throwing.
            var assigneeToRemove = entity.Assignees.FirstOrDefault(a => a.UserId == removeUserId);
            if (assigneeToRemove != null)
            {
                _context.TaskAssignees.Remove(assigneeToRemove);
            }
        }

        foreach (var userId in toAdd)
        {
            _context.TaskAssignees.Add(new BrameLor.Domain.Entities.TaskAssignee
            {
                TaskId = entity.Id,
                UserId = userId,
                AssignedById = assignedByUserId,
                AssignedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
            });
        }

        // Only additions are returned. The caller publishes TaskAssignedEvent for them after
        // saving, and removed assignees get no event.
        return toAdd;
    }
}
