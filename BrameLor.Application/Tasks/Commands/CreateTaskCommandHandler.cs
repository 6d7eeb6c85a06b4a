/*
 * Creates a task from a request: it loads the project, checks the caller's permission, resolves
 * and validates assignees and auditors, then stages the task, its assignee and auditor rows and a
 * creation activity in the context so that one save stores them all. The readable number is chosen
 * and saved inside a lock that every instance of this handler in the process shares, so two
 * creates running together each see the other's saved number. After the save, chat creation, the
 * per-assignee events and the real-time update each sit in their own try/catch, so a failure there
 * is logged and the task stays created. The returned TaskDto is built from the in-memory entity,
 * plus flags for what the caller may do next.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Communication.Commands.CreateGroupChat;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Events.TaskManagement;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace BrameLor.Application.Tasks.Commands;

public class CreateTaskCommandHandler : IRequestHandler<CreateTaskCommand, TaskDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _authService;
    private readonly IMediator _mediator;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<CreateTaskCommandHandler> _logger;
    /// <summary>
    /// Static, so one lock is shared by every handler instance; its count of 1 lets only one create
    /// at a time read the highest number and save.
    /// </summary>
    private static readonly SemaphoreSlim ReadableIdLock = new(1, 1);

    public CreateTaskCommandHandler(
        IApplicationDbContext context, 
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        IMediator mediator,
        IVFSNotificationService vfsNotificationService,
        ILogger<CreateTaskCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _authService = projectAuthorizationService;
        _mediator = mediator;
        _notificationService = vfsNotificationService;
        _logger = logger;
    }

    /// <summary>
    /// Throws NotFoundException for a missing project or user, ForbiddenAccessException for a
    /// denied permission or an assignee outside the project, and UnauthorizedAccessException with
    /// no user id; each of these is raised before anything is saved.
    /// </summary>
    public async Task<TaskDto> Handle(CreateTaskCommand request, CancellationToken cancellationToken)
    {
        // 1. Validate project exists
        var project = await _context.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == request.ProjectId, cancellationToken);
        if (project == null)
            throw new NotFoundException(nameof(Domain.Entities.Project), request.ProjectId);

        // 2. Authorization: permission check
        var userId = _currentUserService.UserId;
        // With no user id this check is skipped, and the request then stops at the authentication
        // check further down.
        if (userId.HasValue)
        {
            var canCreator = await _authService.HasPermissionAsync(userId.Value, request.ProjectId, "Создание задач", cancellationToken);
            
            if (!canCreator)
                throw new ForbiddenAccessException();
        }

        // 3-4. Generate ReadableId (e.g. "LUMI-1"): the prefix here, the number at the save below
        var projectPrefix = new string(project.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s[0]).ToArray()).ToUpper();
        // The prefix is the upper-cased first letter of each space-separated word, cut to five
        // letters: a project named "lumi mobile" gives "LM", and a name of seven words keeps only
        // the first five initials.
        if (projectPrefix.Length > 5)
            projectPrefix = projectPrefix.Substring(0, 5);
        
        // 5. Create task
        var currentUserId = _currentUserService.UserId;
        if (!currentUserId.HasValue)
            throw new UnauthorizedAccessException("User is not authenticated");

        DateTime? deadlineAt = null;
        if (request.DeadlineAt.HasValue)
        {
            var dl = request.DeadlineAt.Value;
            // Unspecified deadlines carry no zone and are kept as UTC (as the client sends its
            // deadlines), local ones are converted, and UTC ones are kept; all are stored in UTC.
            deadlineAt = (dl.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dl, DateTimeKind.Utc)
                : dl.Kind == DateTimeKind.Local
                    ? dl
                    : DateTime.SpecifyKind(dl, DateTimeKind.Utc)).ToUniversalTime();
        }

        var resolvedAssigneeIds = new List<long>();
        // A non-empty AssigneeIds wins, with duplicates dropped and first-seen order kept;
        // otherwise the single AssigneeId is used; otherwise the caller is assigned. So the list
        // has at least one id after this.
        if (request.AssigneeIds != null && request.AssigneeIds.Count > 0)
            resolvedAssigneeIds = request.AssigneeIds.Distinct().ToList();
        else if (request.AssigneeId.HasValue)
            resolvedAssigneeIds.Add(request.AssigneeId.Value);
        else
            resolvedAssigneeIds.Add(currentUserId.Value);

        if (resolvedAssigneeIds.Count > 0)
        {
            var existingUserIds = await _context.Users.AsNoTracking()
                .Where(u => resolvedAssigneeIds.Contains(u.Id))
                .Select(u => u.Id)
                .ToListAsync(cancellationToken);
            // Throws on the first requested id that has no user row, so at most one missing id is
            // reported.
            foreach (var missingUserId in resolvedAssigneeIds.Except(existingUserIds))
                throw new NotFoundException(nameof(Domain.Entities.User), missingUserId);

            // Loads the project's member ids once; a single assignee who is not among them rejects
            // the whole request.
            var projectMemberIds = await _context.ProjectMembers.AsNoTracking()
                .Where(pm => pm.ProjectId == request.ProjectId)
                .Select(pm => pm.UserId)
                .ToListAsync(cancellationToken);
            foreach (var assigneeId in resolvedAssigneeIds)
            {
                if (!projectMemberIds.Contains(assigneeId))
                    throw new ForbiddenAccessException("Исполнитель должен быть участником проекта, к которому относится задача.");
            }
        }
        
        // The first resolved assignee is stored as the single AssigneeId, and every assignee also
        // gets a TaskAssignee row below. ReadableId stays unset until the locked save.
        var entity = new Domain.Entities.Task
        {
            Id = Guid.NewGuid(),
            ProjectId = request.ProjectId,
            Title = request.Title,
            Description = request.Description!,
            StatusId = request.StatusId,
            PriorityId = request.PriorityId,
            AssigneeId = resolvedAssigneeIds.Count > 0 ? resolvedAssigneeIds[0] : null,
            CreatedById = currentUserId.Value,
            DeadlineAt = deadlineAt
        };

        _context.Tasks.Add(entity);

        // The rows can use entity.Id before any save because the Guid was generated in memory.
        foreach (var assigneeId in resolvedAssigneeIds)
        {
            _context.TaskAssignees.Add(new TaskAssignee
            {
                TaskId = entity.Id,
                UserId = assigneeId,
                AssignedById = currentUserId.Value,
                AssignedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
            });
        }

        var resolvedAuditorIds = new List<long>();
        if (request.AuditorIds != null && request.AuditorIds.Count > 0)
        {
            // The caller is removed from the auditors, then duplicates are dropped; if nothing is
            // left, no lookup runs and no auditor rows are added.
            var requested = request.AuditorIds
                .Where(id => id != currentUserId.Value)
                .Distinct()
                .ToList();

            if (requested.Count > 0)
            {
                var existingUserIds = await _context.Users.AsNoTracking()
                    .Where(u => requested.Contains(u.Id))
                    .Select(u => u.Id)
                    .ToListAsync(cancellationToken);

                foreach (var missingUserId in requested.Except(existingUserIds))
                    throw new NotFoundException(nameof(Domain.Entities.User), missingUserId);

                // Uses the ids the query returned, which after the missing-id check are the same
                // set as requested; resolvedAuditorIds gets them in the order the query returned
                // them.
                foreach (var auditorId in existingUserIds)
                {
                    _context.TaskAuditors.Add(new TaskAuditor
                    {
                        TaskId = entity.Id,
                        UserId = auditorId,
                        AssignedById = currentUserId.Value,
                        AssignedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
                    });
                    resolvedAuditorIds.Add(auditorId);
                }
            }
        }
        
        // Creation log
        var activity = new TaskActivity
        {
            Id = Guid.NewGuid(),
            TaskId = entity.Id,
            UserId = currentUserId.Value,
            ActionType = "Создание",
            ChangeDescription = JsonSerializer.Serialize(new { i18n_action = "task_created", TaskTitle = entity.Title, ProjectTitle = project.Name, AssigneeId = entity.AssigneeId, AssigneeIds = resolvedAssigneeIds, AuditorIds = resolvedAuditorIds }),
            CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
        };
        _context.TaskActivities.Add(activity);

        // Task, assignees, auditors and activity are saved together, so any validation failure
        // above leaves nothing stored. The number is the project's highest plus one, read and saved
        // under one lock, so neither a deleted task nor a create at the same time repeats a number.
        await ReadableIdLock.WaitAsync(cancellationToken);
        try
        {
            // Reads every ReadableId in the project and parses the text after the last hyphen. An
            // unparsable value counts as 0, and a project with no tasks gives 0 through
            // DefaultIfEmpty. Example: "LM-3" and "LM-7" give 7, so the new task becomes "LM-8".
            var lastNumber = (await _context.Tasks
                .Where(t => t.ProjectId == request.ProjectId)
                .Select(t => t.ReadableId)
                .ToListAsync(cancellationToken))
                .Select(r => int.TryParse(r[(r.LastIndexOf('-') + 1)..], out var n) ? n : 0)
                .DefaultIfEmpty()
                .Max();
            entity.ReadableId = $"{projectPrefix}-{lastNumber + 1}";
            // Saving inside the lock makes the new number visible to the next create's query; the
            // finally block releases the lock even if the save throws.
            await _context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            ReadableIdLock.Release();
        }

        _logger.LogInformation("✅ Задача {TaskId} создана: {TaskTitle}", entity.Id, entity.Title);

        // Автоматическое создание чата по задаче (с полным участием исполнителей и аудиторов)
        try
        {
            _logger.LogInformation("💬 Создание чата для задачи {TaskId}", entity.Id);

            // The creator comes first, then assignees and auditors, skipping ids already in the
            // list, so a user who is both an assignee and an auditor is a chat member once.
            var memberIds = new List<long> { currentUserId.Value };
            foreach (var assigneeId in resolvedAssigneeIds)
            {
                if (!memberIds.Contains(assigneeId))
                    memberIds.Add(assigneeId);
            }
            foreach (var auditorId in resolvedAuditorIds)
            {
                if (!memberIds.Contains(auditorId))
                    memberIds.Add(auditorId);
            }
            
            var chatCommand = new CreateGroupChatCommand
            {
                Name = null,
                RelatedEntityType = "Task",
                RelatedEntityId = entity.Id,
                MemberUserIds = memberIds
            };
            // Runs after the save; any exception from the chat handler is caught below and only
            // logged.
            var createdChat = await _mediator.Send(chatCommand, cancellationToken);
            
            _logger.LogInformation("✅ Чат {ChatId} создан для задачи {TaskId}", createdChat.Id, entity.Id);
        }
        catch (Exception chatEx)
        {
            _logger.LogError(chatEx, "❌ Ошибка при создании чата для задачи {TaskId}", entity.Id);
            // Не прерываем процесс - задача создана успешно
        }
        
        // Send notifications to assignees
        foreach (var assigneeId in resolvedAssigneeIds)
        {
            // Each assignee's event has its own try, so one failing publish does not stop the
            // events for the others.
            try
            {
                _logger.LogInformation("📨 Публикация TaskAssignedEvent: TaskId={TaskId}, AssigneeId={AssigneeId}",
                    entity.Id, assigneeId);

                var taskAssignedEvent = new TaskAssignedEvent
                {
                    TaskId = entity.Id,
                    AssigneeId = assigneeId,
                    AssignedByUserId = currentUserId.Value,
                    TaskTitle = entity.Title
                };

                await _mediator.Publish(taskAssignedEvent, cancellationToken);

            }
            catch (Exception taskNotificationEx)
            {
                _logger.LogError(taskNotificationEx,
                    "❌ Ошибка TaskAssignedEvent для задачи {TaskId}, исполнитель {AssigneeId}",
                    entity.Id, assigneeId);
            }
        }

        try
        {
            // Reloads the task with Assignees, Auditors and CreatedBy for the DTO mapper; this DTO
            // goes only to the real-time notification and is not the one returned.
            var reloaded = await _context.Tasks
                .Include(t => t.Assignees)
                .Include(t => t.Auditors)
                .Include(t => t.CreatedBy)
                .FirstAsync(t => t.Id == entity.Id, cancellationToken);

            var targetUserIds = await TaskRealtimeNotificationHelper.GetRecipientUserIdsAsync(
                _context,
                reloaded.ProjectId,
                reloaded.Id,
                cancellationToken);
            var taskDto = await TaskDtoMapper.MapAsync(_context, reloaded, currentUserId, cancellationToken);
            await _notificationService.NotifyTaskUpdatedAsync(
                taskDto,
                targetUserIds.ToList(),
                cancellationToken);
        }
        catch (Exception taskUpdatedEx)
        {
            _logger.LogError(taskUpdatedEx,
                "❌ Ошибка рассылки OnTaskUpdated при создании задачи {TaskId}",
                entity.Id);
        }
        
        // Null if no user row matches CreatedById.
        var creatorName = await _context.Users.AsNoTracking()
            .Where(u => u.Id == entity.CreatedById)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync(cancellationToken);

        // These flags tell the client which actions the caller may take on the new task.
        var canRemoveAssignees = currentUserId.HasValue
            && await TaskAssigneeRemovalRules.CanRemoveAssigneesAsync(
                _context,
                currentUserId.Value,
                entity.ProjectId,
                entity.CreatedById,
                cancellationToken);
        var canChangeTaskStatus = currentUserId.HasValue
            && await TaskStatusChangeRules.CanManuallyChangeTaskStatusAsync(
                _context, currentUserId.Value, entity.ProjectId, entity.CreatedById, cancellationToken);
        var canDeleteTask = false;
        if (currentUserId.HasValue)
        {
            // The creator may always delete; for anyone else the named project permission decides.
            // Because of short-circuiting, the permission query runs only for non-creators.
            canDeleteTask = currentUserId.Value == entity.CreatedById
                || await _authService.HasPermissionAsync(currentUserId.Value, entity.ProjectId, "Удаление задач", cancellationToken);
        }

        // Built from the in-memory entity and the resolved lists, so it is returned even if the
        // reload above failed; each progress entry has only the assignee id, with its other fields
        // null.
        return new TaskDto(
            entity.Id,
            entity.ProjectId,
            entity.ReadableId,
            entity.Title,
            entity.Description,
            entity.StatusId,
            entity.PriorityId,
            entity.AssigneeId,
            resolvedAssigneeIds,
            entity.DeadlineAt,
            resolvedAuditorIds,
            entity.CreatedById,
            creatorName,
            canRemoveAssignees,
            resolvedAssigneeIds.Select(id => new TaskAssigneeProgressDto(id, null, null)).ToList(),
            canChangeTaskStatus,
            canDeleteTask
        );
    }
}
