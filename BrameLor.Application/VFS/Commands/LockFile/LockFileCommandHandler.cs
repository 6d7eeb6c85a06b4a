/*
 * Handles the command that takes an edit lock on a file. After authentication, a lookup by path
 * and a Write permission check, it looks for an active lock on the file. A lock held by the same
 * user is extended in place. A lock held by someone else fails unless ForceAcquire is set and the
 * caller also has Administer permission; then the old lock is deleted and described in the result.
 * A new lock is written by a repository call that also clears expired locks, the L3 cache for the
 * file and its parent folder is invalidated, and a SignalR notification is sent whose failure does
 * not fail the command.
 */
using System.IO;
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Application.VFS.Common.Exceptions;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.VFS.Commands.LockFile;

/// <summary>
/// Обработчик команды блокировки файла
/// </summary>
public class LockFileCommandHandler : IRequestHandler<LockFileCommand, LockFileCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _context;
    private readonly IVFSNotificationService _notificationService;
    /// <summary>
    /// Invalidated after every successful lock or extension, so cached file data and parent folder
    /// listings reflect the new lock state.
    /// </summary>
    private readonly IL3CacheService _l3CacheService;
    private readonly ILogger<LockFileCommandHandler> _logger;

    public LockFileCommandHandler(
        IFileRepository fileRepository,
        IFileLockRepository fileLockRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IVFSNotificationService notificationService,
        IL3CacheService l3CacheService,
        ILogger<LockFileCommandHandler> logger)
    {
        _fileRepository = fileRepository;
        _fileLockRepository = fileLockRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _context = context;
        _notificationService = notificationService;
        _l3CacheService = l3CacheService;
        _logger = logger;
    }

    public async Task<LockFileCommandResult> Handle(LockFileCommand request, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Обработка команды блокировки файла: путь={Path}, пользователь={UserId}, машина={MachineName}", 
                request.Path, _currentUserService.UserId, request.MachineName);

            // 1. Получение ID текущего пользователя
            var currentUserId = _currentUserService.UserId;
            // A missing user id is treated as unauthenticated before any file lookup.
            if (!currentUserId.HasValue)
            {
                throw new UnauthorizedAccessException("Пользователь не аутентифицирован");
            }

            // 2. Получение файла по пути
            var file = await _fileRepository.GetByPathAsync(request.Path, cancellationToken);
            // This is the System.IO exception type; the outer catch logs it and rethrows.
            if (file == null)
            {
                throw new FileNotFoundException($"Файл не найден по пути: {request.Path}");
            }

            // 3. Проверка прав
            var hasPermission = await _filePermissionService.CheckPermissionAsync(
                currentUserId.Value, 
                file.Id, 
                FilePermissionType.Write, 
                cancellationToken);

            // Write permission is required even for an ordinary, non-forced lock.
            if (!hasPermission.IsAllowed)
            {
                throw new UnauthorizedAccessException($"Недостаточно прав для блокировки файла");
            }

            // 4. Проверяем существующие активные блокировки
            var existingLock = await _fileLockRepository.GetActiveByFileIdAsync(file.Id, cancellationToken);
            
            PreviousLockInfo? previousLockInfo = null;

            // Only the single active lock returned by the repository is considered here.
            if (existingLock != null)
            {
                // Если это блокировка того же пользователя - продлеваем её.
                if (existingLock.UserId == currentUserId.Value)
                {
                    // Extending returns early, so no new lock row is created, no PreviousLock is
                    // reported and no SignalR notification is sent.
                    return await ExtendExistingLockAsync(existingLock, file.Path, request, cancellationToken);
                }

                // Если блокировка принадлежит другому, но это не принудительный захват - ошибка
                if (!request.ForceAcquire)
                {
                    // The holder's User may be null, leaving the name blank in the message.
                    // LockedAt is shown to the minute.
                    throw new FileAlreadyLockedException(
                        $"Файл уже заблокирован пользователем {existingLock.User?.FullName} с {existingLock.LockedAt:yyyy-MM-dd HH:mm}");
                }

                // Для принудительного захвата нужны дополнительные права
                var canForce = await _filePermissionService.CheckPermissionAsync(
                    currentUserId.Value, 
                    file.Id, 
                    FilePermissionType.Administer, // Как и для принудительной разблокировки
                    cancellationToken);

                // Forcing needs Administer permission in addition to the Write check already
                // passed.
                if (!canForce.IsAllowed)
                {
                    throw new UnauthorizedAccessException("Недостаточно прав для принудительной блокировки файла");
                }

                // Принудительная блокировка чужой сессии
                previousLockInfo = new PreviousLockInfo
                {
                    UserId = existingLock.UserId,
                    UserName = existingLock.User?.FullName ?? "Неизвестный",
                    LockedAt = existingLock.LockedAt,
                    MachineName = existingLock.MachineName,
                    LockDuration = DateTime.UtcNow - existingLock.LockedAt
                };

                // Снимаем предыдущую блокировку через репозиторий
                await _fileLockRepository.DeleteAsync(existingLock.Id, cancellationToken);

                // The old lock is deleted before the new one is written, and the warning is logged
                // after the deletion.
                _logger.LogWarning("Принудительно снята блокировка файла {FileId} пользователя {PreviousUserId}", 
                    file.Id, existingLock.UserId);
            }

            // 5. Создаем новую блокировку атомарно (очищаем stale + вставляем уникальное значение)
            var newLock = new FileLock
            {
                Id = Guid.NewGuid(),
                FileId = file.Id,
                UserId = currentUserId.Value,
                MachineName = request.MachineName ?? Environment.MachineName,
                ApplicationName = null, // Название приложения
                TimeoutMinutes = Math.Max(1, request.TimeoutSeconds / 60), // Конвертируем секунды в минуты, минимум 1 минута
                LockedAt = DateTime.UtcNow,
                LastHeartbeatAt = DateTime.UtcNow
            };

            (FileLock? createdLock, int deletedStale) = await _fileLockRepository.DeleteExpiredAndCreateLockAsync(
                file.Id, 
                newLock, 
                cancellationToken);
            
            // Инвалидация L3 кэша
            await _l3CacheService.InvalidateFileAsync(file.Id, cancellationToken);
            // Cache invalidation follows the write of the lock row. A failure invalidating the
            // file entry propagates to the outer catch, while a parent-folder failure is only
            // logged.
            await InvalidateParentFolderCacheAsync(file.Path, cancellationToken);

            // deletedStale counts the expired locks the repository removed while inserting the new
            // one.
            if (deletedStale > 0)
            {
                _logger.LogInformation("Удалено {Count} просроченных блокировок файла {FileId} перед созданием новой", 
                    deletedStale, file.Id);
            }

            // 6. Формируем результат
            var result = new LockFileCommandResult
            {
                Success = true,
                FileId = file.Id,
                LockId = newLock.Id,
                LockedAt = newLock.LockedAt,
                ExpiresAt = newLock.LastHeartbeatAt.AddMinutes(newLock.TimeoutMinutes), // Рассчитываем время истечения
                HeartbeatToken = GenerateHeartbeatToken(),
                Message = "Файл успешно заблокирован",
                WasForced = request.ForceAcquire && previousLockInfo != null,
                PreviousLock = previousLockInfo
            };

            // The result above takes its values from newLock. ExpiresAt is LastHeartbeatAt plus
            // TimeoutMinutes, so a 600-second request expires 10 minutes after the heartbeat.
            // WasForced is true only when another user's lock was actually removed.
            _logger.LogInformation("Файл {FileId} успешно заблокирован пользователем {UserId}, блокировка {LockId}", 
                file.Id, currentUserId.Value, newLock.Id);

            // Отправляем уведомление через SignalR
            await SendLockNotificationAsync(file, newLock, previousLockInfo, cancellationToken);

            // By this point the notification has been attempted, and any error from it has already
            // been swallowed.
            return result;
        }
        catch (Exception ex)
        {
            // Errors such as FileAlreadyLockedException or UnauthorizedAccessException are logged
            // here and rethrown with their original stack trace.
            _logger.LogError(ex, "Ошибка при блокировке файла: путь={Path}", request.Path);
            throw;
        }
    }

    /// <summary>
    /// Продление существующей блокировки пользователя
    /// </summary>
    private async Task<LockFileCommandResult> ExtendExistingLockAsync(
        FileLock existingLock, 
        string filePath,
        LockFileCommand request,
        CancellationToken cancellationToken)
    {
        // Keeps the lock's Id and LockedAt and refreshes only its timeout and heartbeat.
        _logger.LogDebug("Продление существующей блокировки {LockId}", existingLock.Id);

        // Обновляем параметры блокировки
        existingLock.TimeoutMinutes = Math.Max(1, request.TimeoutSeconds / 60);
        // Seconds become whole minutes with a floor of 1: 600 gives 10, 90 gives 1, and 30 gives
        // 0, which is raised to 1. ExpiresAt below is read after UpdateHeartbeat runs, so this
        // order decides the reported expiry.
        existingLock.UpdateHeartbeat();
        
        // The updated lock is persisted before the cache entries are invalidated, so a later cache
        // refill reads the new values.
        await _fileLockRepository.UpdateAsync(existingLock, cancellationToken);

        // Инвалидация L3 кэша
        await _l3CacheService.InvalidateFileAsync(existingLock.FileId, cancellationToken);
        await InvalidateParentFolderCacheAsync(filePath, cancellationToken);

        // The extended result reports no previous lock and never counts as forced.
        return new LockFileCommandResult
        {
            Success = true,
            FileId = existingLock.FileId,
            LockId = existingLock.Id,
            LockedAt = existingLock.LockedAt,
            ExpiresAt = existingLock.LastHeartbeatAt.AddMinutes(existingLock.TimeoutMinutes), // Рассчитываем время истечения
            HeartbeatToken = GenerateHeartbeatToken(),
            Message = "Блокировка файла продлена",
            WasForced = false
        };
    }

    /// <summary>
    /// Инвалидация кэша родительской папки
    /// </summary>
    private async Task InvalidateParentFolderCacheAsync(string filePath, CancellationToken cancellationToken)
    {
        // Backslashes become slashes before the directory part is taken. A bare name such as
        // "a.txt" yields an empty directory and a root path yields null; both return without
        // touching the cache.
        var parentPath = System.IO.Path.GetDirectoryName(filePath.Replace('\\', '/'));
        if (string.IsNullOrEmpty(parentPath))
        {
            return;
        }

        // A failure invalidating the folder is logged as a warning only, so it never fails a lock
        // or an extension.
        try
        {
            await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
        }
        catch (Exception cacheEx)
        {
            _logger.LogWarning(cacheEx, 
                "Не удалось инвалидировать L3 dircontents для родительской папки: {ParentPath}", parentPath);
        }
    }

    /// <summary>
    /// Генерация токена для heartbeat
    /// </summary>
    private string GenerateHeartbeatToken()
    {
        // 32 random bytes from the cryptographic generator encode to a 44-character Base64 string,
        // and a fresh token is made on every call.
        var bytes = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Отправляет уведомление о блокировке файла через SignalR
    /// </summary>
    private async Task SendLockNotificationAsync(
        Domain.Entities.File file, 
        FileLock newLock, 
        PreviousLockInfo? previousLockInfo, 
        CancellationToken cancellationToken)
    {
        // Every error here, including the user-name lookup, is caught and logged, so a
        // notification problem never changes the command's result.
        try
        {
            // Получаем имя пользователя
            var userName = await GetUserNameAsync(newLock.UserId, cancellationToken);
            
            // previousLockInfo is set only on the forced path, so it selects the force-acquired
            // notification over the ordinary lock-changed one.
            if (previousLockInfo != null)
            {
                // Принудительная блокировка
                await _notificationService.NotifyFileLockForceAcquiredAsync(
                    file.Id,
                    previousLockInfo.UserId,
                    previousLockInfo.UserName,
                    newLock.UserId,
                    userName,
                    cancellationToken);
            }
            else
            {
                // Обычная блокировка
                await _notificationService.NotifyFileLockChangedAsync(
                    file.Id,
                    newLock.UserId,
                    userName,
                    newLock.MachineName,
                    true,
                    file.Path,
                    cancellationToken);
            }
            
            _logger.LogDebug("Уведомление о блокировке файла {FileId} отправлено через SignalR", file.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при отправке уведомления о блокировке файла {FileId}", file.Id);
            // Не прерываем основную операцию из-за ошибки уведомления
        }
    }

    /// <summary>
    /// Получает имя пользователя по ID
    /// </summary>
    private async Task<string> GetUserNameAsync(long userId, CancellationToken cancellationToken)
    {
        try
        {
            // FindAsync looks the user up by primary key. A missing user falls back to a generic
            // name built from the id.
            var user = await _context.Users.FindAsync(new object[] { userId }, cancellationToken);
            return user?.FullName ?? $"Пользователь {userId}";
        }
        catch (Exception ex)
        {
            // A failed lookup returns the same fallback name, so the notification can still be
            // sent.
            _logger.LogWarning(ex, "Не удалось получить имя пользователя {UserId}", userId);
            return $"Пользователь {userId}";
        }
    }
}
