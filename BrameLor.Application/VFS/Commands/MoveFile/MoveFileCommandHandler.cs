/*
 * Moves a file or folder in a virtual file system, keeping database records, stored version data,
 * the L3 cache and connected clients in step. Handle normalizes and validates both paths, looks
 * for a file at the source and otherwise a folder, and routes files to MoveFileAsync and folders
 * to MoveFolderAsync. Those methods check permissions and locks, optionally delete an existing
 * target, move stored version data, and then rewrite paths before saving. For a file, a missing
 * stored file for the current non-empty version stops the move before anything is altered.
 * Afterwards Handle invalidates the cache for the old and new parents and sends one "Renamed"
 * notification; cache and notification failures are only logged.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.VFS.Common.Utilities;
using BrameLor.Domain.Entities;
using File = BrameLor.Domain.Entities.File;

namespace BrameLor.Application.VFS.Commands.MoveFile;

/// <summary>
/// Обработчик команды перемещения файла или папки
/// Соответствует документации VFS_FUNCTIONAL_REQUIREMENTS_STAGE1.md
/// </summary>
public class MoveFileCommandHandler : IRequestHandler<MoveFileCommand, MoveFileCommandResult>
{
    /// <summary>
    /// Injected per handler. _context is used through its interface and, when it is an EF Core
    /// DbContext, directly for tracked and untracked folder queries.
    /// </summary>
    private readonly IFileRepository _fileRepository;
    private readonly IVirtualFolderRepository _virtualFolderRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _context;
    private readonly IStorageAdapter _storageAdapter;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<MoveFileCommandHandler> _logger;
    /// <summary>
    /// _l3CacheService is invalidated by file id in MoveFileAsync, and by folder path or path
    /// prefix in Handle.
    /// </summary>
    private readonly IL3CacheService _l3CacheService;
    /// <summary>
    /// Read only to obtain the sender's client instance id, which is passed along with every change
    /// notification this handler sends.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public MoveFileCommandHandler(
        IFileRepository fileRepository,
        IVirtualFolderRepository virtualFolderRepository,
        IFileVersionRepository fileVersionRepository,
        IFileLockRepository fileLockRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IStorageAdapter storageAdapter,
        IVFSNotificationService notificationService,
        ILogger<MoveFileCommandHandler> logger,
        IL3CacheService l3CacheService,
        IHttpContextAccessor httpContextAccessor)
    {
        _fileRepository = fileRepository;
        _virtualFolderRepository = virtualFolderRepository;
        _fileVersionRepository = fileVersionRepository;
        _fileLockRepository = fileLockRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _context = context;
        _storageAdapter = storageAdapter;
        _notificationService = notificationService;
        _logger = logger;
        _l3CacheService = l3CacheService;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The identity check and path normalization run outside the try, so an unauthenticated call
    /// throws without the error log. Everything from validation onward runs inside a try that logs
    /// any exception and rethrows it.
    /// </summary>
    public async Task<MoveFileCommandResult> Handle(MoveFileCommand request, CancellationToken cancellationToken)
    {
        // Извлечение clientInstanceId отправителя из HTTP-заголовка X-Client-Instance-Id
        Guid? senderClientInstanceId = null;
        // HttpContext is null outside an HTTP request, so the null-conditional yields null.
        // Guid.TryParse then fails and the sender id stays null, as it does for a missing or
        // malformed header.
        var clientInstanceHeader = _httpContextAccessor.HttpContext?.Request.Headers["X-Client-Instance-Id"].FirstOrDefault();
        if (Guid.TryParse(clientInstanceHeader, out var parsedClientInstanceId))
            senderClientInstanceId = parsedClientInstanceId;

        // Проверяем аутентификацию пользователя
        var currentUserId = _currentUserService.UserId;
        // Checked first because the user id is needed by every permission and lock check further
        // down.
        if (!currentUserId.HasValue)
        {
            throw new System.UnauthorizedAccessException("Пользователь не аутентифицирован");
        }
        
        var currentUserIdValue = currentUserId.Value;
        // Both paths are normalized before validation and lookups, so "docs\a.txt" and
        // "/docs/a.txt" resolve to the same record.
        var sourcePath = NormalizePath(request.SourcePath);
        var destinationPath = NormalizePath(request.DestinationPath);
        
        _logger.LogInformation("MoveFileCommandHandler: Начало перемещения {SourcePath} -> {DestinationPath}, пользователь: {UserId}", 
            sourcePath, destinationPath, currentUserIdValue);

        try
        {
            // 1. Валидация входных данных
            ValidatePaths(sourcePath, destinationPath);

            // 2. Определяем тип объекта (файл или папка) и получаем его
            var sourceFile = await _fileRepository.GetByPathAsync(sourcePath, cancellationToken);
            // A file at the path takes precedence. The folder repository is queried only when no
            // file matches, so at most one of the two is non-null.
            var sourceFolder = sourceFile == null ? await _virtualFolderRepository.GetByPathAsync(sourcePath, cancellationToken) : null;

            if (sourceFile == null && sourceFolder == null)
            {
                throw new NotFoundException($"Файл или папка не найдена: {sourcePath}");
            }

            // Having versions does not change the route: both file branches below call
            // MoveFileAsync with identical arguments. isMovingFile is used otherwise only for the
            // type word in the success log.
            bool isMovingFile = sourceFile != null && sourceFile.Versions.Any();

            MoveFileCommandResult result;
            
            // The folder branch is reached only when no file exists at the source path;
            // sourceFolder is then non-null because of the NotFound check above.
            if (isMovingFile)
            {
                // Перемещение файла
                result = await MoveFileAsync(sourceFile!, sourcePath, destinationPath, request.ReplaceExisting, currentUserIdValue, senderClientInstanceId, cancellationToken);
            }
            else if (sourceFile != null && !sourceFile.Versions.Any())
            {
                // Файл без версий перемещается как файл
                result = await MoveFileAsync(sourceFile, sourcePath, destinationPath, request.ReplaceExisting, currentUserIdValue, senderClientInstanceId, cancellationToken);
            }
            else
            {
                // Перемещение папки
                result = await MoveFolderAsync(sourceFolder!, sourcePath, destinationPath, request.ReplaceExisting, currentUserIdValue, senderClientInstanceId, cancellationToken);
            }

            _logger.LogInformation("MoveFileCommandHandler: Успешно перемещен {Type} {SourcePath} -> {DestinationPath}", 
                isMovingFile ? "файл" : "папка", sourcePath, destinationPath);
            
            // ⚡ КРИТИЧЕСКИ ВАЖНО: Инвалидируем кеш родительской папки исходного объекта
            // При перемещении файл/папка должны исчезнуть из кеша старой родительской папки
            var oldParentPath = Path.GetDirectoryName(sourcePath.Replace('\\', '/'));
            // The old parent's listing is invalidated so the moved entry disappears from it.
            // Nothing is invalidated when GetDirectoryName yields null or empty. Each invalidation
            // has its own try, so a cache failure does not turn the completed move into an error.
            if (!string.IsNullOrEmpty(oldParentPath))
            {
                try
                {
                    await _l3CacheService.InvalidateFolderByPathAsync(oldParentPath, cancellationToken);
                    _logger.LogDebug("⚡ MoveFile: L3 кеш инвалидирован для старой родительской папки: {ParentPath}", oldParentPath);
                }
                catch (Exception cacheEx)
                {
                    // Не блокируем перемещение из-за ошибки инвалидации кеша
                    _logger.LogWarning(cacheEx, "Ошибка при инвалидации L3 кеша для старой родительской папки: {ParentPath}", oldParentPath);
                }
            }
            
            // ⚡ КРИТИЧЕСКИ ВАЖНО: Инвалидируем кеш целевой папки
            // При переименовании/перемещении целевая родительская папка ТОЖЕ должна инвалидироваться
            // иначе её кеш останется со старым набором файлов
            var newParentPath = Path.GetDirectoryName(destinationPath.Replace('\\', '/'));
            // For a rename within one folder both parents are equal, so this second call is
            // skipped; "/p/a.txt" to "/p/b.txt" invalidates the parent once. Otherwise the
            // destination parent is invalidated too, so its cached listing picks up the new entry.
            if (!string.IsNullOrEmpty(newParentPath) && newParentPath != oldParentPath)
            {
                try
                {
                    await _l3CacheService.InvalidateFolderByPathAsync(newParentPath, cancellationToken);
                    _logger.LogDebug("⚡ MoveFile: L3 кеш инвалидирован для новой родительской папки: {ParentPath}", newParentPath);
                }
                catch (Exception cacheEx)
                {
                    // Не блокируем перемещение из-за ошибки инвалидации кеша
                    _logger.LogWarning(cacheEx, "Ошибка при инвалидации L3 кеша для новой родительской папки: {ParentPath}", newParentPath);
                }
            }
            
            // ⚡ Если перемещена ПАПКА, инвалидируем по префиксу все вложенные пути
            // как под старым, так и под новым путём.
            if (result.IsDirectory)
            {
                // Prefix invalidation covers every nested folder under both the old and the new
                // path, since all their paths changed. MoveFileAsync also reports IsDirectory true
                // for a file without versions, so that case takes this branch as well. Separate
                // try blocks let the destination prefix be invalidated even when the source prefix
                // throws.
                try
                {
                    // Инвалидируем source путь (старый путь)
                    await _l3CacheService.InvalidateFolderByPathPrefixAsync(sourcePath, cancellationToken);
                    _logger.LogDebug("⚡ MoveFile: L3 dircontents (prefix) инвалидирован для source папки: {SourcePath}", sourcePath);
                }
                catch (Exception cacheEx)
                {
                    _logger.LogWarning(cacheEx, "Ошибка при prefix-инвалидации L3 для source папки: {SourcePath}", sourcePath);
                }
                
                try
                {
                    // Инвалидируем destination путь (новый путь)
                    await _l3CacheService.InvalidateFolderByPathPrefixAsync(destinationPath, cancellationToken);
                    _logger.LogDebug("⚡ MoveFile: L3 dircontents (prefix) инвалидирован для destination папки: {DestinationPath}", destinationPath);
                }
                catch (Exception cacheEx)
                {
                    _logger.LogWarning(cacheEx, "Ошибка при prefix-инвалидации L3 для destination папки: {DestinationPath}", destinationPath);
                }
            }

            // ⚡ SignalR: Уведомляем клиентов о перемещении файла
            try
            {
                // One "Renamed" notification covers both moves and renames: the new path goes
                // first, the old one is passed as oldPath, and directories get a null fileId. A
                // replaced target was already announced as "Deleted" from within MoveFileAsync or
                // MoveFolderAsync.
                await _notificationService.NotifyVFSChangedAsync(
                    destinationPath, // newPath - путь назначения
                    "Renamed", // changeType
                    isDirectory: result.IsDirectory,
                    oldPath: sourcePath, // oldPath - старый путь
                    fileId: result.IsDirectory ? null : result.FileId,
                    senderClientInstanceId: senderClientInstanceId,
                    cancellationToken: cancellationToken);

                _logger.LogDebug("📡 MoveFile: SignalR уведомление отправлено для перемещения {SourcePath} -> {DestinationPath}, FileId={FileId}",
                    sourcePath, destinationPath, result.IsDirectory ? null : result.FileId);
            }
            catch (Exception signalREx)
            {
                _logger.LogWarning(signalREx, "⚠️ MoveFile: Не удалось отправить SignalR уведомление для перемещения {SourcePath} -> {DestinationPath}",
                    sourcePath, destinationPath);
            }

            // The result is returned even when cache or notification steps failed above. Those
            // failures appear only in the log, not in result.Warnings.
            return result;
        }
        catch (Exception ex)
        {
            // Validation, lookup, permission and move errors are logged with both paths and
            // rethrown unchanged. Callers therefore still receive the specific type:
            // ArgumentException, NotFoundException, ForbiddenAccessException or
            // InvalidOperationException.
            _logger.LogError(ex, "MoveFileCommandHandler: Ошибка при перемещении {SourcePath} -> {DestinationPath}", 
                sourcePath, destinationPath);
            // A bare throw keeps the original exception and stack trace.
            throw;
        }
    }

    /// <summary>
    /// Валидация путей перемещения
    /// </summary>
    private static void ValidatePaths(string sourcePath, string destinationPath)
    {
        // Rules in order: both paths non-blank, not equal ignoring case, destination not inside
        // source, no invalid characters. Each failure throws ArgumentException before any
        // repository lookup.
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException("Исходный путь не может быть пустым", nameof(sourcePath));
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Целевой путь не может быть пустым", nameof(destinationPath));
        }

        // Equality ignores case, so "/Docs/A.txt" to "/docs/a.txt" is rejected even though only
        // the casing would change.
        if (sourcePath.Equals(destinationPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Исходный и целевой пути не могут быть одинаковыми");
        }

        // Проверяем, что не пытаемся переместить папку в саму себя или в свою подпапку
        if (destinationPath.StartsWith(sourcePath + "/", StringComparison.OrdinalIgnoreCase))
        {
            // Also reached for "/a" to "/A/b" because the comparison ignores case. The appended
            // "/" lets "/a" to "/ab" through as a sibling. The check applies to file moves as well
            // as folder moves.
            throw new ArgumentException("Нельзя переместить папку в саму себя или в свою подпапку");
        }

        // Проверяем, что пути не содержат недопустимые символы
        var invalidChars = Path.GetInvalidPathChars().Concat(new[] { '*', '?' }).ToArray();
        // The platform's invalid path characters plus '*' and '?' are rejected in either path.
        // Both paths are already normalized, so backslashes never reach this check.
        if (sourcePath.IndexOfAny(invalidChars) >= 0 || destinationPath.IndexOfAny(invalidChars) >= 0)
        {
            throw new ArgumentException("Пути содержат недопустимые символы");
        }
    }

    /// <summary>
    /// Нормализация пути (добавление ведущего слеша, замена слешей)
    /// </summary>
    private static string NormalizePath(string path)
    {
        // Backslashes become forward slashes, then a leading slash is ensured: "docs\a.txt"
        // becomes "/docs/a.txt". A path already starting with '/' is returned as is, so "//docs"
        // keeps both slashes. Trailing slashes are kept, and an empty string becomes "/".
        var normalized = path.Replace('\\', '/');
        return normalized.StartsWith('/') ? normalized : '/' + normalized.TrimStart('/');
    }

    /// <summary>
    /// Перемещение файла
    /// </summary>
    private async Task<MoveFileCommandResult> MoveFileAsync(
        File sourceFile, 
        string sourcePath, 
        string destinationPath, 
        bool replaceExisting, 
        long currentUserId,
        Guid? senderClientInstanceId,
        CancellationToken cancellationToken)
    {
        // Проверяем права на файл
        // ВАЖНО: Права должны быть разрешены (IsAllowed = true), иначе доступ запрещен
        var hasPermissions = await _filePermissionService.CheckPermissionAsync(
            currentUserId, 
            sourceFile.Id, 
            FilePermissionType.Move, 
            cancellationToken);
        
        // Moving requires the Move permission on the source file, and only IsAllowed is consulted.
        // The method then runs in order: lock check, temp-file shortcut, target handling, storage
        // move, path update and save.
        if (!hasPermissions.IsAllowed)
        {
            throw new ForbiddenAccessException($"Недостаточно прав для перемещения файла: {sourcePath}");
        }

        // Проверяем блокировки файла
        if (await _fileLockRepository.IsFileLockedAsync(sourceFile.Id, cancellationToken))
        {
            // The active lock is fetched only when the file is reported as locked. A lock held by
            // the current user does not block the move. If the lookup returns null, null is
            // compared against a user id and the move is refused.
            var activeLock = await _fileLockRepository.GetActiveByFileIdAsync(sourceFile.Id, cancellationToken);
            
            if (activeLock?.UserId != currentUserId)
            {
                throw new InvalidOperationException($"Файл заблокирован другим пользователем: {sourcePath}");
            }
        }
        
        // Проверяем, является ли исходный или целевой путь временным файлом Office
        var sourceFileName = Path.GetFileName(sourcePath);
        // Only the final name segments are tested, so directory names elsewhere in either path
        // never trigger the shortcut.
        var destFileName = Path.GetFileName(destinationPath);
        var sourceExt = Path.GetExtension(sourceFileName);
        var destExt = Path.GetExtension(destFileName);
        
        // Проверяем, является ли файл временным файлом Office
        bool isSourceTempOfficeFile = 
            sourceFileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) ||
            sourceFileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) ||
            sourceFileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase) ||
            sourceFileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
            (string.IsNullOrEmpty(sourceExt) && sourceFileName.Length == 8 && System.Text.RegularExpressions.Regex.IsMatch(sourceFileName, @"^[0-9A-Fa-f]{8}$"));

        // Same test as for the source name: a name starting with "~RF", "~WRL" or "~$", ending
        // with ".tmp", or made of exactly eight hex digits with no extension (such as "A1B2C3D4")
        // counts as a temporary Office file.
        bool isDestTempOfficeFile = 
            destFileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) ||
            destFileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) ||
            destFileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase) ||
            destFileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
            (string.IsNullOrEmpty(destExt) && destFileName.Length == 8 && System.Text.RegularExpressions.Regex.IsMatch(destFileName, @"^[0-9A-Fa-f]{8}$"));

        // Игнорируем операции перемещения временных файлов Office
        if (isSourceTempOfficeFile || isDestTempOfficeFile)
        {
            // If either name matches, nothing is changed or saved, and a result with zero counts,
            // no moved items and PhysicalStorageMoved false is returned. Handle still runs its
            // cache invalidation and sends a "Renamed" notification for it.
            _logger.LogDebug("📝 Обнаружен временный файл Office при перемещении: {SourcePath} -> {DestPath}. Игнорируем операцию.",
                sourcePath, destinationPath);
            
            // Возвращаем успешный результат без реального перемещения
            return new MoveFileCommandResult
            {
                FileId = sourceFile.Id,
                SourcePath = sourcePath,
                DestinationPath = destinationPath,
                IsDirectory = false,
                MovedFilesCount = 0,
                MovedDirectoriesCount = 0,
                TotalMovedBytes = 0,
                MovedAt = DateTime.UtcNow,
                MovedItems = new List<MovedItemInfo>(),
                ReplacedExisting = false,
                Warnings = new List<string> { "Временный файл Office - операция игнорирована" },
                Message = "Временный файл Office - операция симулирована",
                PhysicalStorageMoved = false
            };
        }

        // Проверяем целевой путь
        var existingFile = await _fileRepository.GetByPathAsync(destinationPath, cancellationToken);

        bool replacedExisting = false;

        // Only a file at the destination is looked up here; this method does not check for a
        // folder at that path.
        if (existingFile != null)
        {
            // Without ReplaceExisting, an existing target stops the move before anything is
            // changed.
            if (!replaceExisting)
            {
                throw new InvalidOperationException($"Файл уже существует: {destinationPath}");
            }

            // Проверяем права на замену
            // ВАЖНО: Права должны быть разрешены (IsAllowed = true), иначе доступ запрещен
            var replacePermissions = await _filePermissionService.CheckPermissionAsync(
                currentUserId, 
                existingFile.Id, 
                FilePermissionType.Write, 
                cancellationToken);
            
            // Replacing requires Write permission on the existing target in addition to Move on
            // the source.
            if (!replacePermissions.IsAllowed)
            {
                throw new ForbiddenAccessException($"Недостаточно прав для замены файла: {destinationPath}");
            }

            // Перед удалением убеждаемся, что физический файл текущей версии источника существует
            var sourceCurrentVersion = sourceFile.GetCurrentVersion();
            // This runs before the target is deleted because that deletion cannot be undone. If
            // the source's current non-empty version has no resolvable or existing stored file,
            // the move fails with the target still intact. Zero-size current versions skip the
            // check. MovePhysicalFileVersionsAsync repeats it, which is what guards moves without
            // a target.
            if (sourceCurrentVersion != null && sourceCurrentVersion.FileSize > 0)
            {
                var sourceCurrentPath = ResolveVersionStoragePath(sourceCurrentVersion);
                if (string.IsNullOrEmpty(sourceCurrentPath) || !await _storageAdapter.FileExistsAsync(sourceCurrentPath, cancellationToken))
                {
                    throw new InvalidOperationException(
                        $"Физический файл текущей версии (v{sourceCurrentVersion.VersionNumber}) не найден в хранилище. " +
                        $"Перемещение отменено до любых изменений. Путь: {sourceCurrentPath ?? "(пусто)"}");
                }
            }

            // Удаляем существующий файл
            await DeleteFileWithVersionsAsync(existingFile, senderClientInstanceId, cancellationToken);
            // Set only after the target's stored versions and record were deleted and the deletion
            // was announced.
            replacedExisting = true;
        }

        // Получаем текущую версию файла для размера и пути физического хранилища
        var currentVersion = sourceFile.GetCurrentVersion();
        // TotalMovedBytes reports only the current version's size, or 0 when there is none, not a
        // sum over all versions.
        var totalBytes = currentVersion?.FileSize ?? 0;

        // ✅ ИЗОЛИРОВАННАЯ ФИЗИЧЕСКАЯ ФАЗА: сначала физически перемещаем версии.
        // Исключение здесь прерывает обработчик ДО изменения пути файла.
        // Недостающий файл ТЕКУЩЕЙ версии — фатален (виртуальный файл без данных запрещён).
        var physicalSummary = await MovePhysicalFileVersionsAsync(sourceFile, destinationPath, cancellationToken);

        // Обновляем путь файла
        sourceFile.Path = destinationPath;
        // The path and name change only after MovePhysicalFileVersionsAsync has returned without
        // throwing. That method has already rewritten NasPath and StoragePath for each version it
        // moved. The name is the last segment: "/p/docs/b.txt" gives "b.txt".
        sourceFile.Name = Path.GetFileName(destinationPath);
        await _fileRepository.UpdateAsync(sourceFile, cancellationToken);

        // If saving fails, the stored files have already been moved while the records keep their
        // old paths. The exception then propagates to Handle, which logs and rethrows it.
        await _context.SaveChangesAsync(cancellationToken);

        // ⚡ КРИТИЧЕСКИ ВАЖНО Явная инвалидация L3 Named Cache
        // После перемещения файла (изменения Path) L3 Named Cache содержит устаревшие данные
        // Инвалидируем L3 Named Cache для предотвращения ошибок совпадения кеша
        try
        {
            // Drops the file's own cache entry by id, while Handle invalidates the parent folder
            // listings. A failure here is only logged.
            await _l3CacheService.InvalidateFileAsync(sourceFile.Id, cancellationToken);
            _logger.LogDebug("L3 Cache: Инвалидирован кеш для перемещенного файла ID={FileId}", sourceFile.Id);
        }
        catch (Exception cacheEx)
        {
            _logger.LogWarning(cacheEx, "Ошибка при инвалидации L3 кеша для файла ID={FileId}", sourceFile.Id);
        }

        // The flags below derive from Versions.Any(). A file with versions reports one moved file.
        // A file without versions reports IsDirectory true and one moved directory, yet MovedItems
        // lists it with type File.
        var warnings = new List<string>();
        // The move still counts as done when versions were missing or failed; one warning carries
        // the three counts and the message notes partial success. Example: three versions with one
        // missing gives Moved 2, Missing 1, Failed 0. PhysicalStorageMoved needs a current version
        // and at least one version counted as moved, which includes metadata-only placeholders.
        var partialPhysicalMove = physicalSummary.Missing > 0 || physicalSummary.Failed > 0;
        if (partialPhysicalMove)
        {
            warnings.Add($"Физические версии: перемещено={physicalSummary.Moved}, отсутствует={physicalSummary.Missing}, ошибок={physicalSummary.Failed}");
        }

        // Формируем результат
        return new MoveFileCommandResult
        {
            FileId = sourceFile.Id,
            SourcePath = sourcePath,
            DestinationPath = destinationPath,
            IsDirectory = !sourceFile.Versions.Any(),
            MovedFilesCount = sourceFile.Versions.Any() ? 1 : 0,
            MovedDirectoriesCount = !sourceFile.Versions.Any() ? 1 : 0,
            TotalMovedBytes = totalBytes,
            MovedAt = DateTime.UtcNow,
            MovedItems =
            [
                new MovedItemInfo
                {
                    Id = sourceFile.Id,
                    OldPath = sourcePath,
                    NewPath = destinationPath,
                    Type = MovedItemType.File,
                    Size = totalBytes
                }
            ],
            ReplacedExisting = replacedExisting,
            Warnings = warnings,
            Message = partialPhysicalMove
                ? $"Файл перемещен из {sourcePath} в {destinationPath} (частичный успех физических версий)"
                : $"Файл успешно перемещен из {sourcePath} в {destinationPath}",
            PhysicalStorageMoved = currentVersion is not null && physicalSummary.Moved > 0,
            PhysicalVersionsMoved = physicalSummary.Moved,
            PhysicalVersionsMissing = physicalSummary.Missing,
            PhysicalVersionsFailed = physicalSummary.Failed
        };
    }

    /// <summary>
    /// Перемещение папки
    /// </summary>
    private async Task<MoveFileCommandResult> MoveFolderAsync(
        VirtualFolder sourceFolder, 
        string sourcePath, 
        string destinationPath, 
        bool replaceExisting, 
        long currentUserId,
        Guid? senderClientInstanceId,
        CancellationToken cancellationToken)
    {
        // Проверяем права на папку
        // ВАЖНО: Права должны быть разрешены (IsAllowed = true), иначе доступ запрещен
        var hasPermissions = await _filePermissionService.CheckPermissionAsync(
            currentUserId, 
            sourceFolder.Id, 
            FilePermissionType.Move, 
            cancellationToken);
        
        // Same Move permission rule as for files, checked on the folder id. Afterwards the method
        // resolves the destination parent, optionally replaces an existing target, and moves
        // storage as a whole directory or version by version. It then rewrites the folder tree and
        // every file beneath it and saves.
        if (!hasPermissions.IsAllowed)
        {
            throw new ForbiddenAccessException($"Недостаточно прав для перемещения папки: {sourcePath}");
        }

        // Pre-flight: вычисляем родительскую папку назначения ПЕРЕД любыми изменениями состояния
        // прямым разрешением пути родительской директории.
        var newParentFolderId = await ResolveMoveFolderParentIdAsync(destinationPath, sourceFolder, cancellationToken);

        // Проверяем целевой путь
        var existingFolder = await _virtualFolderRepository.GetByPathAsync(destinationPath, cancellationToken);
        
        bool replacedExisting = false;

        // An existing target folder is deleted recursively right away, before the storage move is
        // attempted. If a later step throws, the target is already gone. As for files, Write
        // permission on the target is required.
        if (existingFolder != null)
        {
            if (!replaceExisting)
            {
                throw new InvalidOperationException($"Папка уже существует: {destinationPath}");
            }

            // Проверяем права на замену
            var replacePermissions = await _filePermissionService.CheckPermissionAsync(
                currentUserId, 
                existingFolder.Id, 
                FilePermissionType.Write, 
                cancellationToken);
            
            if (!replacePermissions.IsAllowed)
            {
                throw new ForbiddenAccessException($"Недостаточно прав для замены папки: {destinationPath}");
            }

            // Удаляем существующую папку
            var existingFolderPath = existingFolder.Path;
            // The path and id are captured before deletion so the notification after DeleteAsync
            // can still name the removed folder.
            var existingFolderId = existingFolder.Id;
            
            await _virtualFolderRepository.DeleteAsync(existingFolder.Id, recursive: true, cancellationToken);
            replacedExisting = true;

            // ⚡ SignalR: Уведомляем клиентов об удалении существующей папки перед её заменой
            try
            {
                // This deletion is announced separately from the final "Renamed" notification sent
                // by Handle. A failure to notify is logged and ignored.
                await _notificationService.NotifyVFSChangedAsync(
                    existingFolderPath,
                    "Deleted",
                    isDirectory: true,
                    senderClientInstanceId: senderClientInstanceId,
                    cancellationToken: cancellationToken);

                _logger.LogDebug("📡 MoveFolderAsync: SignalR уведомление отправлено для удаленной папки: {Path}, FolderId={FolderId}", 
                    existingFolderPath, existingFolderId);
            }
            catch (Exception signalREx)
            {
                _logger.LogWarning(signalREx, "⚠️ MoveFolderAsync: Не удалось отправить SignalR уведомление об удалении папки: {Path}", 
                    existingFolderPath);
            }
        }

        // Предварительно вычисляем префиксы для пути к файлам
        var oldPrefix = sourcePath.EndsWith("/", StringComparison.Ordinal) ? sourcePath : (sourcePath + "/");
        // Both prefixes end in "/", so "/p/a" matches "/p/a/x" but not the sibling "/p/ab".
        // Example: moving "/p/a" to "/p/b" gives oldPrefix "/p/a/" and newPrefix "/p/b/".
        var newPrefix = destinationPath.EndsWith("/", StringComparison.Ordinal) ? destinationPath : (destinationPath + "/");

        // Физическая фаза: сначала пытаемся переименовать всю физическую папку целиком.
        // Если это не удалось, файлы ниже перемещаются по одному.
        bool folderPhysicallyMoved = false;

        // A refused or failed whole-directory move is not an error: folderPhysicallyMoved stays
        // false and versions are moved one by one below. Any exception from the attempt is logged
        // and swallowed.
        try
        {
            // The storage-side folder paths come from VFSPathGenerator.NormalizeStoragePath. The
            // same conversion is used later to rewrite NasPath prefixes after a whole-directory
            // move, so a rewrite only matches paths built the same way.
            var existingFolderPath = VFSPathGenerator.NormalizeStoragePath(sourcePath);
            var newFolderRelative = VFSPathGenerator.NormalizeStoragePath(destinationPath);

            // True means all data under the folder is treated as already at its new location, and
            // only recorded paths are rewritten below.
            folderPhysicallyMoved = await _storageAdapter.TryMoveFolderAsync(existingFolderPath, newFolderRelative, cancellationToken);

            if (folderPhysicallyMoved)
            {
                _logger.LogInformation("✅ Физическая папка успешно переименована через адаптер: {OldPath} -> {NewPath}", existingFolderPath, newFolderRelative);
            }
            else
            {
                _logger.LogInformation("Физическая папка не перемещена целиком (fallback на per-file): {OldPath} -> {NewPath}", existingFolderPath, newFolderRelative);
                // не выбрасываем — per-file ниже выполнит перемещение файлов
            }
        }
        catch (Exception mvEx)
        {
            _logger.LogWarning(mvEx, "Не удалось переименовать физическую папку {SourcePath} -> {DestinationPath}. Файлы будут перемещены индивидуально.", sourcePath, destinationPath);
            folderPhysicallyMoved = false;
        }

        // Счётчики физически перемещённых и неперемещённых версий
        int physicalMoved = 0;
        // physicalMoved counts versions whose recorded path was updated. physicalFailed counts
        // versions that kept their old NasPath because their individual move did not succeed.
        int physicalFailed = 0;

        // Обновляем родительскую папку и путь
        sourceFolder.Path = destinationPath;
        // The source entity is first updated in memory. It is persisted either through the tracked
        // query below or through the repository in the fallback branch.
        sourceFolder.Name = Path.GetFileName(destinationPath);
        sourceFolder.ParentFolderId = newParentFolderId;

        _logger.LogDebug("💾 2) Обновляем корень и дочерние папки (Path/Name; ParentFolderId только у корня)");

        // Загружаем под tracking перемещаемую папку и все дочерние папки.
        // ParentFolderId меняется только у перемещаемой папки, у дочерних — только Path/Name.
        if (_context is DbContext dbContext)
        {
            // Загружаем папки, упорядоченные по длине пути
            var folders = await dbContext.Set<VirtualFolder>()
                .Where(vf => vf.Path == sourcePath || vf.Path.StartsWith(oldPrefix))
                .OrderBy(vf => vf.Path.Length)
                .ToListAsync(cancellationToken);

            // The query loads the folder itself and every folder under the old prefix, shortest
            // path first so ancestors precede descendants. Each new path depends only on that
            // entity's own old path, so the order does not change the outcome.
            foreach (var vf in folders)
            {
                // Only the moved folder gets a new parent; children keep their ParentFolderId
                // because their parent moves with them.
                if (vf.Id == sourceFolder.Id)
                {
                    // Перемещаемая папка: новый путь + пересчитанный родитель
                    vf.Path = destinationPath;
                    vf.Name = System.IO.Path.GetFileName(destinationPath);
                    vf.ParentFolderId = newParentFolderId;
                }
                else
                {
                    // Дочерняя папка: сдвигаем Path на префикс; ParentFolderId НЕ трогаем
                    var relativePath = vf.Path.Substring(oldPrefix.Length);
                    // Example: oldPrefix "/p/a/" and child "/p/a/x/y" give relative "x/y", new
                    // path "/p/b/x/y" and name "y".
                    var newChildPath = newPrefix + relativePath;
                    vf.Path = newChildPath;
                    vf.Name = System.IO.Path.GetFileName(newChildPath);
                }
            }

            // Используем рекурсивный поиск для обновления всех файлов в папке
            // и всех подпапках, а не только прямых потомков
            _logger.LogDebug("💾 3) Обновляем все файлы под старым префиксом пути (РЕКУРСИВНО)");
            
            // Files are found by the old prefix; their own paths are still unchanged at this
            // point, since only folder entities have been modified so far.
            var allFilesToMove = await _fileRepository.GetAllFilesRecursivelyAsync(oldPrefix, null, cancellationToken);
            
            // КРИТИЧЕСКИ ВАЖНО: Сохраняем старые NasPath в словарь ДО обновления файлов
            // Это необходимо для правильного обновления NasPath после физического перемещения
            var allOldNasPathsMap = new Dictionary<Guid, string>();
            // Old NasPath values are captured for every version before any file is touched, keyed
            // by version id. Versions with an empty NasPath are left out and later fall back to
            // ResolveVersionStoragePath.
            foreach (var f in allFilesToMove)
            {
                foreach (var ver in f.Versions)
                {
                    if (!string.IsNullOrEmpty(ver.NasPath))
                    {
                        allOldNasPathsMap[ver.Id] = ver.NasPath;
                        _logger.LogDebug("💾 Сохранен старый NasPath для версии {VersionId}: {OldPath}", ver.Id, ver.NasPath);
                    }
                }
            }
            
            // Перемещаем все файлы, включая файлы в подпапках, и обновляем их метаданные
            try
            {
                // One try wraps the whole loop. If any file throws, the remaining files are
                // skipped and the error is logged, but the SaveChangesAsync after the catch still
                // commits the folders and the files already updated. The skipped files stay at
                // their old paths.
                foreach (var f in allFilesToMove)
                {
                    // Вычисляем новый путь для этого файла (заменяем старый префикс на новый)
                    var fileRelativePath = f.Path.StartsWith(oldPrefix) ? f.Path.Substring(oldPrefix.Length) : string.Empty;
                    // The same prefix swap as for folders: "/p/a/x/f.txt" becomes "/p/b/x/f.txt".
                    var newFolderVirtual = newPrefix + fileRelativePath;
                    
                    // Если папка не была перемещена физически целиком, необходимо переместить физические файлы
                    // ⚡ КРИТИЧЕСКИ ВАЖНО: Используем словарь СТАРЫХ NasPath
                    Dictionary<Guid, string>? actualPaths = null; // Новые пути `version.Id → path`
                    // Individual storage moves run only when the whole-directory move did not
                    // happen. Otherwise the data is already in place and only its recorded paths
                    // change.
                    if (!folderPhysicallyMoved)
                    {
                        actualPaths = await MovePhysicalFileVersionsWithOldPathsAsync(
                            f, newFolderVirtual, allOldNasPathsMap, cancellationToken);
                        // The dictionary holds only versions that were actually moved, so its
                        // count is added directly.
                        physicalMoved += actualPaths.Count; // Количество успешно перемещённых версий
                    }
                    else
                    {
                        _logger.LogInformation("✅ Физические файлы уже перемещены для {FilePath} (папка перемещена физически)", newFolderVirtual);
                    }

                    // Обновляем NasPath в БД (metadata все еще содержит старые пути)
                    foreach (var ver in f.Versions)
                    {
                        if (!folderPhysicallyMoved)
                        {
                            // A version found in the dictionary gets its new storage path in
                            // NasPath and, if it has one, in its primary location.
                            if (actualPaths != null && actualPaths.TryGetValue(ver.Id, out var actualPath))
                            {
                                // Используем путь, по которому версия была перемещена
                                var oldPath = ver.NasPath;
                                ver.NasPath = actualPath;
                                var primaryLoc = ver.GetPrimaryLocation();
                                if (primaryLoc is not null) primaryLoc.StoragePath = actualPath;
                                _logger.LogInformation("✅ NasPath из словаря для версии {Version} файла {FilePath}: {OldPath} -> {NewPath}",
                                    ver.VersionNumber, f.Path, oldPath, actualPath);
                            }
                            else if (!string.IsNullOrEmpty(ver.NasPath))
                            {
                                // Физическое перемещение версии не выполнено —
                                // NasPath НЕ трогаем (metadata указывает на текущий физический путь).
                                physicalFailed++;
                                // Versions not in the dictionary keep their old NasPath, so the
                                // record still points at where the data is. Each such version with
                                // a non-empty NasPath counts as failed and shows up in the result
                                // warning. Versions with an empty NasPath are neither changed nor
                                // counted.
                                _logger.LogWarning(
                                    "⚠️ NasPath НЕ обновлён (версия не в словаре успешных move): Version={Version}, FileId={FileId}, NasPath={NasPath}",
                                    ver.VersionNumber, f.Id, ver.NasPath);
                            }
                        }
                        else
                        {
                            // Папка физически перемещена — обновляем NasPath на основе нового префикса
                            if (!string.IsNullOrEmpty(ver.NasPath))
                            {
                                // Обновляем NasPath через замену префикса папки
                                var oldFolderPrefix = VFSPathGenerator.NormalizeStoragePath(sourcePath);
                                // After a whole-directory move, the new NasPath is computed by
                                // swapping the folder prefix rather than generating a fresh
                                // version path, so each file keeps its relative layout under the
                                // moved directory.
                                var newFolderPrefix = VFSPathGenerator.NormalizeStoragePath(destinationPath);
                                var normalizedCurrentPath = VFSPathGenerator.NormalizeStoragePath(ver.NasPath);
                                
                                // Обновляем NasPath, заменяя старый префикс папки на новый
                                string? updatedNasPath = null;
                                
                                // First case: the normalized NasPath starts with the old prefix
                                // plus "/" or equals it. With old prefix "p/a" and new prefix
                                // "p/b", "p/a/f/v1" keeps the tail "/f/v1" and becomes "p/b/f/v1".
                                if (normalizedCurrentPath.StartsWith(oldFolderPrefix + "/", StringComparison.Ordinal) ||
                                    string.Equals(normalizedCurrentPath, oldFolderPrefix, StringComparison.Ordinal))
                                {
                                    // NasPath начинается со старого префикса папки - заменяем на новый префикс
                                    var relativePath = normalizedCurrentPath.Substring(oldFolderPrefix.Length);
                                    updatedNasPath = newFolderPrefix + relativePath;
                                }
                                else if (normalizedCurrentPath.Contains("/" + oldFolderPrefix + "/", StringComparison.Ordinal) ||
                                         normalizedCurrentPath.Contains("/" + oldFolderPrefix, StringComparison.Ordinal))
                                {
                                    // NasPath содержит старый префикс папки как подстроку - заменяем последнее вхождение
                                    var oldFolderPrefixIndex = normalizedCurrentPath.LastIndexOf("/" + oldFolderPrefix, StringComparison.Ordinal);
                                    // Second case: the prefix appears after a leading directory,
                                    // and its last "/"-preceded occurrence is replaced while
                                    // keeping that slash. Example: "root/p/a/f" with prefix "p/a"
                                    // finds index 4, keeps head "root/" and tail "/f" from index
                                    // 8, and gives "root/p/b/f".
                                    if (oldFolderPrefixIndex >= 0)
                                    {
                                        updatedNasPath = normalizedCurrentPath.Substring(0, oldFolderPrefixIndex + 1) + 
                                                       newFolderPrefix + 
                                                       normalizedCurrentPath.Substring(oldFolderPrefixIndex + 1 + oldFolderPrefix.Length);
                                    }
                                }
                                
                                // updatedNasPath stays null when neither case matched. NasPath is
                                // then left unchanged and only a warning is logged, with no count
                                // against physicalFailed.
                                if (updatedNasPath != null)
                                {
                                    // Нормализуем пути при обновлении
                                    updatedNasPath = VFSPathGenerator.NormalizeStoragePath(updatedNasPath);
                                    var oldPath = normalizedCurrentPath;
                                    ver.NasPath = updatedNasPath;
                                    // Here physicalMoved counts rewritten NasPath values, because
                                    // the data itself moved in the single directory operation.
                                    physicalMoved++;
                                    _logger.LogInformation("✅ NasPath (prefix, folder moved) версии {Version} файла {FilePath}: {OldPath} -> {NewPath}", 
                                        ver.VersionNumber, f.Path, oldPath, updatedNasPath);
                                }
                                else
                                {
                                    _logger.LogWarning("⚠️ NasPath не содержит ожидаемый префикс '{OldPrefix}'. NasPath={NasPath}, FileId={FileId}",
                                        oldFolderPrefix, normalizedCurrentPath, f.Id);
                                }
                            }
                            
                            // Также обновляем StoragePath через соответствующий primary FileLocation
                            var primaryLocation = ver.GetPrimaryLocation();
                            // The primary location's StoragePath is rewritten with the same two
                            // prefix rules, independently of NasPath, so the two can diverge when
                            // only one carried the old prefix. A non-matching StoragePath is left
                            // unchanged without a log entry or counter.
                            if (primaryLocation is not null && !string.IsNullOrEmpty(primaryLocation.StoragePath))
                            {
                                var oldFolderPrefix = VFSPathGenerator.NormalizeStoragePath(sourcePath);
                                var newFolderPrefix = VFSPathGenerator.NormalizeStoragePath(destinationPath);
                                var normalizedStoragePath = VFSPathGenerator.NormalizeStoragePath(primaryLocation.StoragePath);
                                string? updatedStoragePath = null;

                                if (normalizedStoragePath.StartsWith(oldFolderPrefix + "/", StringComparison.Ordinal) ||
                                         string.Equals(normalizedStoragePath, oldFolderPrefix, StringComparison.Ordinal))
                                {
                                    var relativePath = normalizedStoragePath.Substring(oldFolderPrefix.Length);
                                    updatedStoragePath = newFolderPrefix + relativePath;
                                }
                                else if (normalizedStoragePath.Contains("/" + oldFolderPrefix + "/", StringComparison.Ordinal) ||
                                         normalizedStoragePath.Contains("/" + oldFolderPrefix, StringComparison.Ordinal))
                                {
                                    var oldFolderPrefixIndex = normalizedStoragePath.LastIndexOf("/" + oldFolderPrefix, StringComparison.Ordinal);
                                    if (oldFolderPrefixIndex >= 0)
                                    {
                                        updatedStoragePath = normalizedStoragePath.Substring(0, oldFolderPrefixIndex + 1) + 
                                                           newFolderPrefix + 
                                                           normalizedStoragePath.Substring(oldFolderPrefixIndex + 1 + oldFolderPrefix.Length);
                                    }
                                }

                                if (updatedStoragePath != null)
                                {
                                    primaryLocation.StoragePath = VFSPathGenerator.NormalizeStoragePath(updatedStoragePath);
                                    _logger.LogDebug("✅ StoragePath обновлен для версии {Version}: {NewPath}", ver.VersionNumber, primaryLocation.StoragePath);
                                }
                            }
                        }
                    }
                    
                    // Обновляем Path файла в БД
                    f.Path = newFolderVirtual;
                    f.Name = Path.GetFileName(newFolderVirtual);
                    // Files are handed to UpdateAsync one at a time. The SaveChangesAsync after
                    // the loop then commits the tracked folder changes together with whatever file
                    // changes are pending.
                    await _fileRepository.UpdateAsync(f, cancellationToken);
                }
            }
            catch (Exception moveFsEx)
            {
                // Ошибка при перемещении или обновлении файлов не прерывает операцию:
                // ниже сохраняется фактически достигнутое состояние.
                _logger.LogError(moveFsEx, "Ошибка после начала физических операций при переименовании папки {Source} -> {Dest}. Коммитим фактическое состояние.", 
                    sourcePath, destinationPath);
            }

            // Сохраняем изменения папок и файлов одним вызовом
            await _context.SaveChangesAsync(cancellationToken);
        }
        else
        {
            // Fallback: обновляем через репозиторий если DbContext недоступен
            sourceFolder.ParentFolder = null;
            sourceFolder.ParentFolderId = newParentFolderId;
            // Without a DbContext, only the moved folder record is updated through the repository.
            // Child folders and files are not rewritten, although the whole-directory storage
            // attempt above has already run.
            await _virtualFolderRepository.UpdateAsync(sourceFolder, cancellationToken);
        }
        // Очищаем старую физическую директорию после того, как записи в БД обновлены по новому пути.
        if (!folderPhysicallyMoved) // Если папка не была перемещена целиком
        {
            try
            {
                // Пытаемся удалить старую директорию без рекурсии: непустая директория остаётся на месте
                var oldFolderRelative = VFSPathGenerator.NormalizeStoragePath(sourcePath);
                // Runs only when versions were moved one by one. Versions that failed to move
                // still have their files under the old directory, which is why the delete is
                // non-recursive.
                if (await _storageAdapter.DirectoryExistsAsync(oldFolderRelative, cancellationToken))
                {
                    var dirDeleted = await _storageAdapter.DeleteDirectoryAsync(oldFolderRelative, recursive: false, cancellationToken);
                    if (dirDeleted)
                    {
                        _logger.LogInformation("🗑️ Старая пустая директория удалена: {OldPath}", oldFolderRelative);
                    }
                    else
                    {
                        _logger.LogDebug("Старая директория не удалена (возможно не пуста или заблокирована): {OldPath}", oldFolderRelative);
                    }
                }
            }
            catch (Exception dirRemEx)
            {
                _logger.LogWarning(dirRemEx, "Не удалось удалить старую директорию после переименования: {OldPath}", sourcePath);
            }
        }

        var warnings = new List<string>();
        // Only per-file move failures are reported. NasPath values that matched neither prefix
        // rule after a whole-directory move are logged but not listed here.
        if (physicalFailed > 0)
        {
            warnings.Add($"Часть версий не перемещена физически ({physicalFailed}); NasPath для них не обновлён.");
        }

        // Folder results report one moved directory with MovedFilesCount and TotalMovedBytes left
        // at zero. PhysicalStorageMoved is true when the whole directory moved or at least one
        // version was counted.
        return new MoveFileCommandResult
        {
            FileId = sourceFolder.Id,
            SourcePath = sourcePath,
            DestinationPath = destinationPath,
            IsDirectory = true,
            MovedFilesCount = 0, // Будет подсчитано отдельно
            MovedDirectoriesCount = 1,
            TotalMovedBytes = 0, // Будет подсчитано отдельно
            MovedAt = DateTime.UtcNow,
            MovedItems =
            [
                new MovedItemInfo
                {
                    Id = sourceFolder.Id,
                    OldPath = sourcePath,
                    NewPath = destinationPath,
                    Type = MovedItemType.Directory,
                    Size = 0
                }
            ],
            ReplacedExisting = replacedExisting,
            Warnings = warnings,
            Message = $"Папка успешно перемещена из {sourcePath} в {destinationPath}",
            PhysicalStorageMoved = folderPhysicallyMoved || physicalMoved > 0,
            PhysicalVersionsMoved = physicalMoved,
            PhysicalVersionsFailed = physicalFailed
        };
    }

    /// <summary>
    /// Перемещает физические файлы версий с предоставленными старыми путями
    /// </summary>
    /// <returns>Словарь `version.Id → новый путь в хранилище` для успешно перемещённых версий.</returns>
    private async Task<Dictionary<Guid, string>> MovePhysicalFileVersionsWithOldPathsAsync(
        File file, 
        string newVirtualPath, 
        Dictionary<Guid, string> oldNasPathsMap,
        CancellationToken cancellationToken)
    {
        // Moves each version of one file to a path generated from the new virtual path, the
        // project name and the version number, and returns only the successful ones. NasPath and
        // locations are not modified here; the caller writes the returned paths.
        var actualPaths = new Dictionary<Guid, string>();
        // The project name is looked up once per file; a file without a project id passes null
        // into path generation.
        var projectName = await ResolveProjectNameAsync(file.ProjectId, cancellationToken);

        foreach (var version in file.Versions)
        {
            // Получаем СТАРЫЙ путь из словаря
            string? oldStoragePath;
            // The captured map takes precedence over the entity's current values. Versions absent
            // from it fall back to the primary location or NasPath.
            if (oldNasPathsMap.TryGetValue(version.Id, out var cachedOldPath))
            {
                oldStoragePath = cachedOldPath;
            }
            else
            {
                // Fallback: пробуем primary location или NasPath
                oldStoragePath = ResolveVersionStoragePath(version);
            }

            // Reaching here means the version has neither a StoragePath nor a NasPath. It is left
            // out of the result, and the caller neither updates nor counts it.
            if (string.IsNullOrEmpty(oldStoragePath))
            {
                _logger.LogWarning("Не удалось определить СТАРЫЙ путь к физическому файлу версии {Version} для файла {FileId}",
                    version.VersionNumber, file.Id);
                continue;
            }

            // Новый путь
            var newStoragePath = VFSPathGenerator.GenerateVersionPath(newVirtualPath, projectName, version.VersionNumber, false);

            _logger.LogDebug("Перемещение физического файла версии {Version}: {OldPath} -> {NewPath}",
                version.VersionNumber, oldStoragePath, newStoragePath);

            // Выполняем перемещение
            if (!await _storageAdapter.MoveFileAsync(oldStoragePath, newStoragePath, cancellationToken))
            {
                // Unlike MovePhysicalFileVersionsAsync, no existence check precedes the move. A
                // false from the adapter simply leaves the version out of the result, and the
                // caller counts it as failed.
                _logger.LogWarning("Не удалось переместить физический файл версии {Version}: {OldPath} -> {NewPath}",
                    version.VersionNumber, oldStoragePath, newStoragePath);
                continue;
            }

            _logger.LogInformation("✅ Физический файл версии {Version} успешно перемещен (или no-op): {OldPath} -> {NewPath}",
                version.VersionNumber, oldStoragePath, newStoragePath);

            // Versions are added only here, keyed by id, which is how the caller matches them
            // through ver.Id.
            actualPaths[version.Id] = newStoragePath;
        }

        return actualPaths;
    }

    /// <summary>
    /// Перемещает физические файлы версий одного файла и обновляет их пути хранения
    /// </summary>
    private async Task<PhysicalMoveSummary> MovePhysicalFileVersionsAsync(
        File file, 
        string newVirtualPath, 
        CancellationToken cancellationToken)
    {
        // Used for single-file moves. Each version is moved, and each moved version's NasPath and
        // primary StoragePath are rewritten in memory. Every version is tallied into exactly one
        // of Moved, Missing or Failed. Nothing is saved here; MoveFileAsync saves afterwards.
        var summary = new PhysicalMoveSummary();
        var projectName = await ResolveProjectNameAsync(file.ProjectId, cancellationToken);

        // КРИТИЧНО: отсутствие физического файла текущей (непустой) версии прерывает операцию.
        // Инвариант: виртуальный файл без своего текущего содержимого запрещён.
        var currentVersion = file.GetCurrentVersion();
        // Throws before any version is moved, so a failure here leaves storage unchanged.
        // Zero-size versions are exempt because they may have no stored file.
        if (currentVersion != null && currentVersion.FileSize > 0)
        {
            var currentOldPath = ResolveVersionStoragePath(currentVersion);
            if (string.IsNullOrEmpty(currentOldPath) || !await _storageAdapter.FileExistsAsync(currentOldPath, cancellationToken))
            {
                throw new InvalidOperationException(
                    $"Физический файл текущей версии (v{currentVersion.VersionNumber}) не найден в хранилище. " +
                    $"Перемещение отменено до любых изменений. Путь: {currentOldPath ?? "(пусто)"}");
            }
        }

        // Per-file перемещение: результаты Moved/Missing/Failed агрегируются в summary.
        foreach (var version in file.Versions)
        {
            // Получаем старый путь к физическому файлу
            var oldStoragePath = ResolveVersionStoragePath(version);

            // A version with no known storage path counts as Failed, not Missing.
            if (string.IsNullOrEmpty(oldStoragePath))
            {
                _logger.LogWarning("Не удалось определить путь к физическому файлу версии {Version} для файла {FileId}", 
                    version.VersionNumber, file.Id);
                summary.Failed++;
                continue;
            }

            // Новый путь
            var newStoragePath = VFSPathGenerator.GenerateVersionPath(newVirtualPath, projectName, version.VersionNumber, false);

            // Проверяем существование старого физического файла
            // ВАЖНО: Исторические версии могут не существовать физически, так как они были заменены/удалены
            // Пропускаем перемещение для отсутствующих исторических версий (не критично для обновления путей)
            if (!await _storageAdapter.FileExistsAsync(oldStoragePath, cancellationToken))
            {
                // For a missing stored file, a zero-size version is treated as a placeholder: its
                // recorded paths are rewritten and it counts as Moved. A non-empty version counts
                // as Missing and keeps its old paths. A non-empty current version would already
                // have thrown above.
                if (version.FileSize == 0)
                {
                    // Версия-заглушка нулевого размера может отсутствовать на диске —
                    // обновляем только пути в метаданных.
                    _logger.LogDebug("Placeholder версии {Version} (FileSize=0) отсутствует на диске — metadata-only rename: {OldPath} -> {NewPath}",
                        version.VersionNumber, oldStoragePath, newStoragePath);
                    var primaryLocation0 = version.GetPrimaryLocation();
                    if (primaryLocation0 is not null)
                    {
                        primaryLocation0.StoragePath = newStoragePath;
                    }
                    version.NasPath = newStoragePath;
                    summary.Moved++;
                    continue;
                }

                _logger.LogDebug("Физический файл исторической версии {Version} отсутствует (пропуск): {OldPath}", 
                    version.VersionNumber, oldStoragePath);
                summary.Missing++;
                continue;
            }

            _logger.LogDebug("Перемещение физического файла версии {Version}: {OldPath} -> {NewPath}", 
                version.VersionNumber, oldStoragePath, newStoragePath);

            // Пути передаются относительно корня хранилища
            var moved = await _storageAdapter.MoveFileAsync(
                oldStoragePath,
                newStoragePath,
                cancellationToken);

            // A false from the adapter counts as Failed. The version keeps its old paths, so its
            // record still points at the original location.
            if (!moved)
            {
                _logger.LogWarning("Не удалось переместить физический файл версии {Version}: {OldPath} -> {NewPath}", 
                    version.VersionNumber, oldStoragePath, newStoragePath);
                summary.Failed++;
                continue;
            }

            _logger.LogInformation("✅ Физический файл версии {Version} успешно перемещен: {NewPath}",
                version.VersionNumber, newStoragePath);

            // Обновляем пути хранения версии
            var primaryLocation = version.GetPrimaryLocation();
            // Paths are rewritten only after a confirmed move, so each version's record matches
            // its storage individually.
            if (primaryLocation is not null)
            {
                primaryLocation.StoragePath = newStoragePath;
            }
            version.NasPath = newStoragePath;
            summary.Moved++;
        }

        return summary;
    }

    /// <summary>
    /// Per-file tally of version outcomes. Moved includes zero-size placeholders that were renamed
    /// only in metadata.
    /// </summary>
    private sealed class PhysicalMoveSummary
    {
        public int Moved { get; set; }
        public int Missing { get; set; }
        public int Failed { get; set; }
    }

    /// <summary>
    /// Pre-flight: resolves the destination parent folder Id. Returns null when the destination
    /// is a project root. Computed before any state mutation — direct path resolution only.
    /// </summary>
    private async Task<Guid?> ResolveMoveFolderParentIdAsync(string destinationPath, VirtualFolder sourceFolder, CancellationToken cancellationToken)
    {
        // Empty segments are dropped, so "/p//a/" splits into "p" and "a". Fewer than two segments
        // puts the destination at project-root level.
        var destSegments = destinationPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (destSegments.Length < 2)
        {
            // One segment is accepted only when the source folder itself has no parent, and the
            // new parent then stays null. Any other move to one segment, or to "/" with no
            // segments, throws.
            if (sourceFolder.ParentFolderId is null && destSegments.Length == 1)
            {
                _logger.LogDebug("MoveFolder pre-flight: rename корня проекта {Dest}, ParentFolderId остаётся null", destinationPath);
                return null;
            }

            throw new ArgumentException(
                $"Нельзя переместить папку в односегментный путь (корень проекта): {destinationPath}. " +
                "Переименование корня проекта выполняется через UpdateProject (источник должен быть корнем).",
                nameof(destinationPath));
        }

        // Example: "/p/docs/sub" gives parentPath "/p/docs". The parent must already exist under
        // that path; nothing is created.
        var parentPath = "/" + string.Join("/", destSegments.Take(destSegments.Length - 1));
        Guid destinationParentId;
        Guid? destinationProjectId;

        if (_context is DbContext dbContext)
        {
            // Only Id and ProjectId are read, without tracking, so no entity is attached before
            // the move starts changing state.
            var parentSnapshot = await dbContext.Set<VirtualFolder>()
                .AsNoTracking()
                .Where(vf => vf.Path == parentPath)
                .Select(vf => new { vf.Id, vf.ProjectId })
                .FirstOrDefaultAsync(cancellationToken);
            if (parentSnapshot is null)
                throw new ArgumentException($"Родительская папка не найдена: {parentPath}", nameof(destinationPath));
            destinationParentId = parentSnapshot.Id;
            destinationProjectId = parentSnapshot.ProjectId;
        }
        else
        {
            // Without a DbContext, the repository lookup supplies the same two values.
            var parent = await _virtualFolderRepository.GetByPathAsync(parentPath, cancellationToken);
            if (parent is null)
                throw new ArgumentException($"Родительская папка не найдена: {parentPath}", nameof(destinationPath));
            destinationParentId = parent.Id;
            destinationProjectId = parent.ProjectId;
        }

        // Межпроектное перемещение папок не поддерживается
        if (destinationProjectId != sourceFolder.ProjectId)
            throw new ArgumentException(
                $"Межпроектное перемещение папок не поддерживается: источник ProjectId={sourceFolder.ProjectId}, " +
                $"родитель назначения ProjectId={destinationProjectId}, path={parentPath}",
                nameof(destinationPath));

        // Reached only when the parent is in the source's project. A ProjectId mismatch, including
        // null against a value, throws before any state changes.
        _logger.LogDebug("MoveFolder pre-flight: destination={Dest}, parentPath={ParentPath}, parentId={ParentId}",
            destinationPath, parentPath, destinationParentId);
        return destinationParentId;
    }

    /// <summary>
    /// Возвращает текущий физический путь версии: primary FileLocation.StoragePath,
    /// иначе NasPath, иначе null.
    /// </summary>
    private static string? ResolveVersionStoragePath(FileVersion version)
    {
        // A non-empty primary StoragePath takes precedence over NasPath, and empty strings count
        // as absent.
        var primaryLocation = version.GetPrimaryLocation();
        if (primaryLocation is not null && !string.IsNullOrEmpty(primaryLocation.StoragePath))
        {
            return primaryLocation.StoragePath;
        }
        if (!string.IsNullOrEmpty(version.NasPath))
        {
            return version.NasPath;
        }
        // null means no path is known. MovePhysicalFileVersionsAsync counts that as Failed, while
        // the map-based variant skips the version.
        return null;
    }

    /// <summary>
    /// Returns null both for a missing project id and for an id with no matching project.
    /// </summary>
    private async Task<string?> ResolveProjectNameAsync(Guid? projectId, CancellationToken cancellationToken)
    {
        if (projectId is null)
        {
            return null;
        }

        // FindAsync takes the key values as an array and can return an already tracked Project
        // without querying the database.
        var project = await _context.Projects.FindAsync([projectId.Value], cancellationToken);
        return project?.Name;
    }

    /// <summary>
    /// Удаление файла и всех его версий
    /// </summary>
    private async Task DeleteFileWithVersionsAsync(File file, Guid? senderClientInstanceId, CancellationToken cancellationToken)
    {
        // The path and id are copied first so the notification after deletion can still use them.
        var filePath = file.Path;
        var fileId = file.Id;
        
        // Удаляем физические файлы версий
        foreach (var version in file.Versions)
        {
            // Only versions with a primary StoragePath are deleted from storage; versions known
            // only by NasPath leave their stored file in place. A failed delete is logged and the
            // loop continues, so the record is removed even if some stored files remain.
            var primaryLocation = version.GetPrimaryLocation();
            if (primaryLocation is not null && !string.IsNullOrEmpty(primaryLocation.StoragePath))
            {
                try
                {
                    await _storageAdapter.DeleteFileAsync(primaryLocation.StoragePath, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось удалить физический файл версии {Version}: {StoragePath}", 
                        version.VersionNumber, primaryLocation.StoragePath);
                }
            }
        }

        // Удаляем файл из базы данных (каскадно удалит версии)
        await _fileRepository.DeleteAsync(file.Id, cancellationToken);

        // ⚡ SignalR: Уведомляем клиентов об удалении файла
        try
        {
            // The "Deleted" notification for the replaced file goes out before the move itself is
            // saved. A failure to send it is only logged.
            await _notificationService.NotifyVFSChangedAsync(
                filePath,
                "Deleted",
                isDirectory: false,
                fileId: fileId,
                senderClientInstanceId: senderClientInstanceId,
                cancellationToken: cancellationToken);

            _logger.LogDebug("📡 DeleteFileWithVersions: SignalR уведомление отправлено для удаленного файла: {Path}, FileId={FileId}", 
                filePath, fileId);
        }
        catch (Exception signalREx)
        {
            _logger.LogWarning(signalREx, "⚠️ DeleteFileWithVersions: Не удалось отправить SignalR уведомление об удалении файла: {Path}", 
                filePath);
        }
    }
}
