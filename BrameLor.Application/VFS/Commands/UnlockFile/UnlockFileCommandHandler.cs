/*
 * Unlocks a single file on behalf of the authenticated user and can store new content as a version
 * before the lock goes away. Handle checks authentication, loads the file by path and its active
 * lock, and validates the unlock: the owner may always unlock, and a forced unlock needs
 * Administer permission. It then creates a version when asked, deletes the lock, invalidates the
 * cached file and its parent folder listing, and notifies clients. Notification and parent-folder
 * invalidation errors are only logged; any other exception is logged and rethrown.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Common.Exceptions;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using File = BrameLor.Domain.Entities.File;
using BrameLor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace BrameLor.Application.VFS.Commands.UnlockFile;

/// <summary>
/// Обработчик команды разблокировки файла
/// </summary>
public class UnlockFileCommandHandler : IRequestHandler<UnlockFileCommand, UnlockFileCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFileVersioningService _fileVersioningService;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _context;
    private readonly IVFSNotificationService _notificationService;
    private readonly IL3CacheService _l3CacheService;
    private readonly ILogger<UnlockFileCommandHandler> _logger;

    public UnlockFileCommandHandler(
        IFileRepository fileRepository,
        IFileLockRepository fileLockRepository,
        IFileVersioningService fileVersioningService,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IVFSNotificationService notificationService,
        IL3CacheService l3CacheService,
        ILogger<UnlockFileCommandHandler> logger)
    {
        _fileRepository = fileRepository;
        _fileLockRepository = fileLockRepository;
        _fileVersioningService = fileVersioningService;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _context = context;
        _notificationService = notificationService;
        _l3CacheService = l3CacheService;
        _logger = logger;
    }

    public async Task<UnlockFileCommandResult> Handle(UnlockFileCommand request, CancellationToken cancellationToken)
    {
        // The caller's token is ignored; every step runs with CancellationToken.None, so once
        // started, the unlock is not cancelled by the caller.
        var ct = CancellationToken.None;
        try
        {
            _logger.LogInformation("Обработка команды разблокировки файла: путь={Path}, пользователь={UserId}, принудительно={ForceUnlock}", 
                request.Path, _currentUserService.UserId, request.ForceUnlock);

            // КРИТИЧНО: Проверяем аутентификацию
            var currentUserId = _currentUserService.UserId;
            if (!currentUserId.HasValue)
            {
                throw new UnauthorizedAccessException("Пользователь не аутентифицирован");
            }

            // Получаем файл
            var file = await _fileRepository.GetByPathAsync(request.Path, ct);
            if (file == null)
            {
                throw new FileNotFoundException($"Файл не найден по пути: {request.Path}");
            }

            // Получаем активную блокировку
            var existingLock = await _fileLockRepository.GetActiveByFileIdAsync(file.Id, ct);
            if (existingLock == null)
            {
                throw new FileNotLockedException("Файл не заблокирован");
            }

            // КРИТИЧНО: Валидируем права на разблокировку
            await ValidateUnlockPermissionsAsync(existingLock, currentUserId.Value, request.ForceUnlock, request.HeartbeatToken, ct);

            // Рассчитываем длительность блокировки для статистики
            var lockDuration = DateTime.UtcNow - existingLock.LockedAt;

            // Создаём новую версию если требуется
            CreatedVersionInfo? createdVersion = null;
            if (request.CreateNewVersion && request.NewFileContent != null)
            {
                // A version is made only when CreateNewVersion is set and content is present; with
                // CreateNewVersion but null content, the unlock proceeds without a version.
                // Because this runs before DeleteAsync, an exception here leaves the lock in
                // place.
                createdVersion = await CreateNewFileVersionAsync(file, request, currentUserId.Value, ct);
            }

            // Подготавливаем информацию о блокировке для результата
            var lockInfo = new UnlockedLockInfo
            {
                LockId = existingLock.Id,
                UserId = existingLock.UserId,
                UserName = existingLock.User?.FullName ?? "Неизвестный",
                LockedAt = existingLock.LockedAt,
                MachineName = existingLock.MachineName,
                Comment = null,
                LastHeartbeat = existingLock.LastHeartbeatAt,
                HeartbeatCount = 0
            };

            // Разблокируем файл
            await _fileLockRepository.DeleteAsync(existingLock.Id, ct);

            // The lock is already deleted when the caches are cleared, so the cached file entry
            // and the parent folder listing are refreshed with the unlocked state.
            await _l3CacheService.InvalidateFileAsync(file.Id, ct);
            await InvalidateParentFolderCacheAsync(file.Path, ct);

            // Формируем результат
            var result = new UnlockFileCommandResult
            {
                Success = true,
                FileId = file.Id,
                UnlockedAt = DateTime.UtcNow,
                WasForced = request.ForceUnlock && existingLock.UserId != currentUserId.Value,
                LockDuration = lockDuration,
                CreatedVersion = createdVersion,
                LockInfo = lockInfo,
                Message = GetUnlockMessage(request.ForceUnlock, existingLock.UserId == currentUserId.Value, createdVersion != null)
            };

            _logger.LogInformation("Файл {FileId} успешно разблокирован, блокировка длилась {LockDuration}, создана версия: {VersionCreated}", 
                file.Id, lockDuration, createdVersion != null);

            // Отправляем уведомление через SignalR
            await SendUnlockNotificationAsync(file, existingLock, request.ForceUnlock, ct);

            // The notification is sent before returning but cannot fail the command, because
            // SendUnlockNotificationAsync catches and logs its own errors.
            return result;
        }
        catch (Exception ex)
        {
            // Every exception is logged with the path and rethrown unchanged, so callers still
            // receive the original type, for example FileNotFoundException or
            // FileNotLockedException.
            _logger.LogError(ex, "Ошибка при разблокировке файла: путь={Path}", request.Path);
            throw;
        }
    }

    /// <summary>
    /// КРИТИЧНО: Валидирует права на разблокировку
    /// </summary>
    private async Task ValidateUnlockPermissionsAsync(FileLock existingLock, long currentUserId, bool forceUnlock, string? heartbeatToken, CancellationToken cancellationToken)
    {
        // Если это не принудительная разблокировка, проверяем права владельца
        if (!forceUnlock)
        {
            // Without ForceUnlock, ownership is the only rule; the owner needs no permission
            // check, and anyone else is rejected even if they hold Administer.
            if (existingLock.UserId != currentUserId)
            {
                throw new UnauthorizedAccessException("Нельзя разблокировать файл, заблокированный другим пользователем");
            }
            
            // Heartbeat токен от владельца пока не проверяется, только логируется
            if (string.IsNullOrWhiteSpace(heartbeatToken))
            {
                _logger.LogWarning("Heartbeat токен не передан при разблокировке владельцем. Допущено без проверки (заглушка)");
            }
            else
            {
                _logger.LogDebug("Получен heartbeat токен при разблокировке владельцем (пока не проверяется, заглушка)");
            }
            // The owner path ends here without calling the permission service.
            return;
        }

        // Для принудительной разблокировки нужны дополнительные права
        var hasPermission = await _filePermissionService.CheckPermissionAsync(
            currentUserId, 
            existingLock.FileId, 
            FilePermissionType.Administer, // Только администраторы могут принудительно разблокировать
            cancellationToken);

        // ForceUnlock always requires Administer on the locked file, even when the caller owns the
        // lock.
        if (!hasPermission.IsAllowed)
        {
            throw new UnauthorizedAccessException("Недостаточно прав для принудительной разблокировки файла");
        }

        // Дополнительная проверка для сигнального логирования
        if (existingLock.UserId != currentUserId)
        {
            // A forced unlock of another user's lock passes but is logged as a warning with both
            // user IDs.
            _logger.LogWarning("Принудительная разблокировка файла {FileId} пользователем {CurrentUserId}, ранее заблокирован пользователем {OriginalUserId}", 
                existingLock.FileId, currentUserId, existingLock.UserId);
        }
    }

    /// <summary>
    /// Создаёт новую версию файла при разблокировке
    /// </summary>
    private async Task<CreatedVersionInfo?> CreateNewFileVersionAsync(
        File file, 
        UnlockFileCommand request, 
        long currentUserId, 
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Создание новой версии файла {FileId} при разблокировке", file.Id);

        // Получаем пользователя для создания версии
        var currentUser = await _context.Users.FindAsync(new object[] { currentUserId }, cancellationToken);
        // The versioning service takes the user entity, so it is loaded here; if it is missing,
        // the InvalidOperationException propagates before the lock is deleted.
        if (currentUser == null)
        {
            throw new InvalidOperationException($"Пользователь {currentUserId} не найден");
        }

        // Создаём новую версию
        var newVersion = await _fileVersioningService.CreateVersionAsync(file, request.NewFileContent!, currentUser, cancellationToken);

        // Устанавливаем дополнительные параметры
        if (!string.IsNullOrEmpty(request.VersionChangeDescription))
        {
            // An empty or null description leaves whatever ChangeDescription the versioning
            // service set.
            newVersion.ChangeDescription = request.VersionChangeDescription;
        }
        
        newVersion.IsMajorVersion = request.IsMajorVersion;

        // Вычисляем хеш файла
        using var sha256 = SHA256.Create();
        // FileHash is set to the SHA-256 of the new content as lowercase hex, always 64
        // characters.
        var fileHash = sha256.ComputeHash(request.NewFileContent!);
        newVersion.FileHash = Convert.ToHexString(fileHash).ToLowerInvariant();

        // Сохраняем изменения
        await _context.SaveChangesAsync(cancellationToken);

        // The summary is built from the version after SaveChangesAsync, so it carries the
        // description, major flag and hash set above.
        return new CreatedVersionInfo
        {
            VersionId = newVersion.Id,
            VersionNumber = newVersion.VersionNumber,
            FileSize = newVersion.FileSize,
            FileHash = newVersion.FileHash,
            CreatedAt = newVersion.CreatedAt,
            IsMajorVersion = newVersion.IsMajorVersion,
            ChangeDescription = newVersion.ChangeDescription
        };
    }

    private async Task InvalidateParentFolderCacheAsync(string filePath, CancellationToken cancellationToken)
    {
        // Backslashes are turned into forward slashes before the directory part is taken; a path
        // with no directory part, such as "a.txt", yields an empty string, and no folder is
        // invalidated.
        var parentPath = System.IO.Path.GetDirectoryName(filePath.Replace('\\', '/'));
        if (string.IsNullOrEmpty(parentPath))
        {
            return;
        }

        // A failure to invalidate the folder listing is only logged, so it does not fail an unlock
        // that already happened.
        try
        {
            await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось инвалидировать L3 dircontents для родительской папки: {ParentPath}", parentPath);
        }
    }

    /// <summary>
    /// Генерирует сообщение о результате разблокировки
    /// </summary>
    private string GetUnlockMessage(bool wasForced, bool ownLock, bool versionCreated)
    {
        var messages = new List<string>();

        // The forced wording appears only for a forced unlock of someone else's lock, the same
        // rule Handle uses for WasForced; an administrator forcing their own lock gets the normal
        // wording.
        if (wasForced && !ownLock)
        {
            messages.Add("Файл принудительно разблокирован");
        }
        else
        {
            messages.Add("Файл успешно разблокирован");
        }

        if (versionCreated)
        {
            messages.Add("создана новая версия");
        }

        // Parts are joined with a comma, so a forced unlock that created a version yields two
        // phrases in one sentence.
        return string.Join(", ", messages);
    }

    /// <summary>
    /// Отправляет уведомление о разблокировке файла через SignalR
    /// </summary>
    private async Task SendUnlockNotificationAsync(File file, FileLock @lock, bool wasForced, CancellationToken cancellationToken)
    {
        try
        {
            // The notification names the lock's owner, not the current user, together with the
            // machine the lock was held from.
            var userName = await GetUserNameAsync(@lock.UserId, cancellationToken);
            
            await _notificationService.NotifyFileLockChangedAsync(
                fileId: file.Id,
                userId: @lock.UserId,
                userName: userName,
                machineName: @lock.MachineName,
                isLocked: false, // Разблокирован
                filePath: file.Path,
                cancellationToken: cancellationToken);

            _logger.LogDebug("Уведомление о разблокировке файла {FileId} отправлено через SignalR", file.Id);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so clients may miss the update while the unlock
            // itself still succeeds.
            _logger.LogError(ex, "Ошибка при отправке уведомления о разблокировке файла {FileId}", file.Id);
        }
    }

    /// <summary>
    /// Получает имя пользователя по ID
    /// </summary>
    private async Task<string> GetUserNameAsync(long userId, CancellationToken cancellationToken)
    {
        try
        {
            var user = await _context.Users.FindAsync(new object[] { userId }, cancellationToken);
            // If the user is missing or has no full name, a generic label with the numeric ID is
            // used instead.
            return user?.FullName ?? $"Пользователь {userId}";
        }
        catch (Exception ex)
        {
            // A lookup failure falls back to the same ID label, so the name lookup never throws to
            // its caller.
            _logger.LogWarning(ex, "Не удалось получить имя пользователя {UserId}", userId);
            return $"Пользователь {userId}";
        }
    }
}
