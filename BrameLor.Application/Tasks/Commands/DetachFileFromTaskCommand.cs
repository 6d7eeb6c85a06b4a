/*
 * Detaches a file from a task by deleting only the TaskFile link row. It then records a
 * "FileDetached" activity, stamps the task's UpdatedAt and sends a realtime notification. A
 * missing user, a missing task or a file that is not linked comes back as a result with Success
 * false and an error message, while a denied permission throws ForbiddenAccessException. All
 * database changes go through one SaveChangesAsync, and the file's name, id and path are copied
 * out beforehand for the notification. The notification runs after the commit and swallows any
 * exception, so Success true means the link was removed whether or not the event was sent.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Команда для открепления файла от задачи
/// </summary>
public class DetachFileFromTaskCommand : IRequest<DetachFileFromTaskCommandResult>
{
    /// <summary>
    /// TaskId and FileId together identify one TaskFile link; the File row itself is not removed by
    /// the handler.
    /// </summary>
    public Guid TaskId { get; set; }
    public Guid FileId { get; set; }
}

public class DetachFileFromTaskCommandResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only on failure results; a successful result leaves it null.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class DetachFileFromTaskCommandHandler : IRequestHandler<DetachFileFromTaskCommand, DetachFileFromTaskCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly IVFSNotificationService _notificationService;

    public DetachFileFromTaskCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        IVFSNotificationService notificationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _notificationService = notificationService;
    }

    public async Task<DetachFileFromTaskCommandResult> Handle(DetachFileFromTaskCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        // An unauthenticated caller gets a failure result rather than an exception, unlike a
        // denied permission below.
        if (currentUserId == null)
        {
            return new DetachFileFromTaskCommandResult
            {
                Success = false,
                ErrorMessage = "Пользователь не аутентифицирован"
            };
        }

        // Проверяем существование задачи
        var task = await _context.Tasks
            .Include(t => t.Project)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        if (task == null)
        {
            return new DetachFileFromTaskCommandResult
            {
                Success = false,
                ErrorMessage = $"Задача с ID {request.TaskId} не найдена"
            };
        }

        // Требуется право на редактирование задач
        var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
            currentUserId.Value,
            request.TaskId,
            "Редактирование задач",
            cancellationToken);

        // A denied permission is the one rejection that throws; the other expected failures return
        // a result.
        if (!hasPermission)
        {
            throw new ForbiddenAccessException();
        }

        // Находим связь TaskFile с File для последующего удаления и логирования
        var taskFile = await _context.TaskFiles
            .Include(tf => tf.File)
            .FirstOrDefaultAsync(tf => tf.TaskId == request.TaskId && tf.FileId == request.FileId, cancellationToken);

        // This branch also covers a file that exists but is linked to a different task, or not
        // linked at all.
        if (taskFile == null)
        {
            return new DetachFileFromTaskCommandResult
            {
                Success = false,
                ErrorMessage = "Файл не прикреплен к этой задаче"
            };
        }

        // Удаляем связь TaskFile
        _context.TaskFiles.Remove(taskFile);

        // One timestamp, explicitly marked as UTC, is shared by the activity's CreatedAt and the
        // task's UpdatedAt, so the two match exactly.
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);

        // Записываем активность
        var activity = new TaskActivity
        {
            TaskId = request.TaskId,
            UserId = currentUserId.Value,
            ActionType = "FileDetached",
            ChangeDescription = System.Text.Json.JsonSerializer.Serialize(new
            {
                action = "file_detached",
                fileId = request.FileId,
                fileName = taskFile.File?.Name ?? "Unknown"
            }),
            CreatedAt = now
        };
        // The activity's fileName falls back to "Unknown" when the File navigation is null, the
        // same fallback used for the notification.
        _context.TaskActivities.Add(activity);

        // Обновляем UpdatedAt задачи
        task.UpdatedAt = now;

        // Сохраняем данные файла для realtime события (до удаления)
        var detachedFileName = taskFile.File?.Name ?? "Unknown";
        var detachedFileId = request.FileId;
        // This stays null when the File navigation is null, and the notification then carries no
        // VirtualPath.
        var detachedVirtualPath = taskFile.File?.Path;

        // Link removal, activity insert and the UpdatedAt change are committed together here.
        await _context.SaveChangesAsync(cancellationToken);
        
        // Realtime событие
        try
        {
            // These lookups run after the commit, so they are made once the link removal has been
            // stored.
            var totalFiles = await TaskRealtimeNotificationHelper.GetTotalFilesCountAsync(_context, request.TaskId, cancellationToken);
            var recipientUserIds = await TaskRealtimeNotificationHelper.GetRecipientUserIdsAsync(
                _context,
                task.ProjectId,
                request.TaskId,
                cancellationToken);
            var fileNotification = new TaskFileChangedNotificationDto
            {
                TaskId = request.TaskId,
                ProjectId = task.ProjectId,
                FileId = detachedFileId,
                FileName = detachedFileName,
                VirtualPath = detachedVirtualPath,
                TaskTitle = task.Title,
                TaskReadableId = task.ReadableId,
                ProjectName = task.Project?.Name,
                ChangeType = "Detached",
                TotalFilesCount = totalFiles,
                UnreadFilesCount = 0
            };
            // Any exception from counting, recipient lookup or sending falls into the empty catch,
            // and the handler still returns success.
            await _notificationService.NotifyTaskFileChangedAsync(fileNotification, recipientUserIds, cancellationToken);
        }
        catch
        {
            // Игнорируем ошибки
        }

        return new DetachFileFromTaskCommandResult { Success = true };
    }
}
