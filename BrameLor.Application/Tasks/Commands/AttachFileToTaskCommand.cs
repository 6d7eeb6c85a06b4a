/*
 * Attaches a stored file to a task for the current user and reports most failures through a result
 * object rather than exceptions. The handler checks, in order: that a user id is known, that the
 * task exists, that the user has edit permission, that the file exists, and that the file is not
 * already linked to the task. Of these checks, only the permission check throws. It then adds the
 * TaskFile link and a FileAttached activity, updates the task's UpdatedAt, and saves everything
 * with one SaveChangesAsync. A realtime files-tab event and per-recipient feed notifications
 * follow in separate try blocks, so their failures are logged while the result still reports
 * success.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Команда для привязки файла к задаче с возможностью указать версию.
/// </summary>
public class AttachFileToTaskCommand : IRequest<AttachFileToTaskCommandResult>
{
    /// <summary>
    /// Идентификатор задачи.
    /// </summary>
    public Guid TaskId { get; set; }

    /// <summary>
    /// Идентификатор файла.
    /// </summary>
    public Guid FileId { get; set; }

    /// <summary>
    /// Номер версии, которая прикрепляется.
    /// Null = версия не зафиксирована.
    /// </summary>
    public int? VersionNumber { get; set; }

    /// <summary>
    /// Тип прикрепления (по умолчанию Attachment).
    /// </summary>
    public string AttachmentType { get; set; } = "Attachment";

    /// <summary>
    /// Описание прикрепления.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Обязательное прикрепление.
    /// </summary>
    public bool IsRequired { get; set; }
}

/// <summary>
/// Outcome of the attach command. On failure only Success and ErrorMessage are set; on success
/// TaskId, FileId and AttachedAt are filled and ErrorMessage stays null.
/// </summary>
public class AttachFileToTaskCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid TaskId { get; set; }
    public Guid FileId { get; set; }
    public DateTime AttachedAt { get; set; }
}

public class AttachFileToTaskCommandHandler : IRequestHandler<AttachFileToTaskCommand, AttachFileToTaskCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly IVFSNotificationService _notificationService;
    private readonly ICommunicationNotificationService _communicationNotifications;
    private readonly ILogger<AttachFileToTaskCommandHandler> _logger;

    public AttachFileToTaskCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        IVFSNotificationService notificationService,
        ICommunicationNotificationService communicationNotifications,
        ILogger<AttachFileToTaskCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _notificationService = notificationService;
        _communicationNotifications = communicationNotifications;
        _logger = logger;
    }

    public async Task<AttachFileToTaskCommandResult> Handle(AttachFileToTaskCommand request, CancellationToken cancellationToken)
    {
        // Получаем текущего пользователя
        var currentUserId = _currentUserService.UserId;
        // A caller without a user id gets a failure result rather than ForbiddenAccessException,
        // and nothing is read from the database before this check.
        if (!currentUserId.HasValue)
        {
            return new AttachFileToTaskCommandResult
            {
                Success = false,
                ErrorMessage = "Пользователь не аутентифицирован"
            };
        }

        // Проверяем существование задачи и получаем проект
        var task = await _context.Tasks
            .Include(t => t.Project)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        // The task is loaded tracked and with its Project, because its UpdatedAt is changed and
        // saved below and the project name goes into the realtime event.
        if (task == null)
        {
            return new AttachFileToTaskCommandResult
            {
                Success = false,
                ErrorMessage = $"Задача с ID {request.TaskId} не найдена"
            };
        }

        // Проверяем разрешение на редактирование задачи
        var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
            currentUserId.Value,
            request.TaskId,
            "Редактирование задач",
            cancellationToken);

        // Missing permission throws, unlike the other failed checks here, which return a result
        // with Success set to false.
        if (!hasPermission)
        {
            throw new ForbiddenAccessException();
        }

        // Проверяем существование файла
        var file = await _context.Files
            .FirstOrDefaultAsync(f => f.Id == request.FileId, cancellationToken);

        if (file == null)
        {
            return new AttachFileToTaskCommandResult
            {
                Success = false,
                ErrorMessage = $"Файл с ID {request.FileId} не найден в системе"
            };
        }

        // Проверяем, не прикреплен ли уже этот файл (без учета версии)
        var existingTaskFile = await _context.TaskFiles
            .FirstOrDefaultAsync(tf => tf.TaskId == request.TaskId &&
                                      tf.FileId == request.FileId,
                                      cancellationToken);

        // The duplicate check matches only TaskId and FileId, so attaching the same file again
        // with a different VersionNumber is refused as well.
        if (existingTaskFile != null)
        {
            return new AttachFileToTaskCommandResult
            {
                Success = false,
                ErrorMessage = "Этот файл уже прикреплен к задаче"
            };
        }

        // Привязываем файл к задаче
        var attachedAt = DateTime.UtcNow;
        // One timestamp is reused for the link, the activity entry, the task's UpdatedAt, the
        // realtime event and the result, so all of them carry the same value.
        var taskFile = new TaskFile
        {
            TaskId = request.TaskId,
            FileId = request.FileId,
            AttachmentType = request.AttachmentType,
            Description = request.Description,
            AttachedById = currentUserId.Value,
            AttachedAt = attachedAt,
            AttachedVersionNumber = request.VersionNumber,
            IsRequired = request.IsRequired
        };

        _context.TaskFiles.Add(taskFile);

        // Записываем активность
        var activity = new TaskActivity
        {
            TaskId = request.TaskId,
            UserId = currentUserId.Value,
            ActionType = "FileAttached",
            ChangeDescription = JsonSerializer.Serialize(new
            {
                action = "file_attached",
                file_id = request.FileId,
                file_name = file.Name,
                attachment_type = request.AttachmentType,
                description = request.Description
            }),
            CreatedAt = attachedAt
        };
        // The activity details are stored as a JSON object with snake_case keys holding the file
        // id, file name, attachment type and description.
        _context.TaskActivities.Add(activity);

        // Обновляем время модификации задачи
        task.UpdatedAt = attachedAt;

        // The new link, the activity and the changed task are all saved by this single
        // SaveChangesAsync call, before any notification is attempted.
        await _context.SaveChangesAsync(cancellationToken);

        // Realtime-события вкладок «Файлы» подписанных
        try
        {
            // The total is counted after the save, so it already includes the file just attached.
            var totalFiles = await TaskRealtimeNotificationHelper.GetTotalFilesCountAsync(
                _context, request.TaskId, cancellationToken);
            var recipients = await TaskRealtimeNotificationHelper.GetRecipientUserIdsAsync(
                _context, task.ProjectId, request.TaskId, cancellationToken);
            var changed = new TaskFileChangedNotificationDto
            {
                TaskId = request.TaskId,
                ProjectId = task.ProjectId,
                FileId = request.FileId,
                FileName = file.Name,
                VirtualPath = file.Path,
                TaskTitle = task.Title,
                TaskReadableId = task.ReadableId,
                ProjectName = task.Project?.Name,
                ChangeType = "Attached",
                AttachedAt = attachedAt,
                TotalFilesCount = totalFiles,
                // UnreadFilesCount здесь не считаем
                UnreadFilesCount = 0
            };
            await _notificationService.NotifyTaskFileChangedAsync(changed, recipients, cancellationToken);
        }
        catch (Exception wsEx)
        {
            // A failure of the realtime event is only logged; the attachment is already saved and
            // the command still returns success.
            _logger.LogError(wsEx, "❌ Ошибка realtime OnTaskFileChanged для задачи {TaskId}", request.TaskId);
        }

        // Уведомления в ленту 🔔 о прикреплении файла к задаче
        try
        {
            var actor = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == currentUserId.Value, cancellationToken);
            // If the acting user cannot be found, a fixed fallback display name is used in the
            // notifications.
            var actorName = actor?.FullName ?? "Пользователь";

            // Recipients are resolved from the task, its creator id and the acting user id.
            // Notifications are then sent one recipient at a time, so an exception stops the
            // remaining sends and is caught by the handler below.
            var recipientUserIds = await TaskStakeholderNotificationHelper.GetRecipientUserIdsAsync(
                _context, request.TaskId, task.CreatedById, currentUserId.Value, cancellationToken);

            foreach (var recipientId in recipientUserIds)
            {
                await _communicationNotifications.SendTaskFileAttachedNotificationAsync(
                    request.TaskId, recipientId, task.Title, actorName, file.Name, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // As with the realtime event, a notification failure is logged and does not change the
            // success result.
            _logger.LogError(ex, "❌ Ошибка уведомлений о прикреплении файла к задаче {TaskId}", request.TaskId);
        }

        // On success the result echoes the request ids and the shared attach timestamp.
        return new AttachFileToTaskCommandResult
        {
            Success = true,
            TaskId = request.TaskId,
            FileId = request.FileId,
            AttachedAt = attachedAt
        };
    }
}
