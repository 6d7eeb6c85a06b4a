/*
 * Deletes a file or folder addressed by a virtual path on behalf of the current user and reports
 * what was removed. Handle filters out temporary and system names, resolves the path against the
 * virtual-folder table and the files table, and checks the Delete permission. It then hands off to
 * one of three helpers, two of them recursive, which queue database removals, delete storage
 * objects and fill shared lists of deleted items and warnings. Only after the helpers return does
 * Handle save, record project activity, build the result, invalidate the L3 cache and send a
 * change notification. Failures in the cache and notification steps are logged, not thrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Domain.ValueObjects;

namespace BrameLor.Application.VFS.Commands.DeleteFile;

/// <summary>
/// Обработчик команды удаления файла или каталога
/// </summary>
public class DeleteFileCommandHandler : IRequestHandler<DeleteFileCommand, DeleteFileCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IVirtualFolderRepository _virtualFolderRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Used for direct LINQ queries and for the saves in Handle. RemoveEntitySafely also casts it
    /// to DbContext to reach the change tracker.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IStorageAdapter _storageAdapter;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<DeleteFileCommandHandler> _logger;
    private readonly IL3CacheService _l3CacheService;
    /// <summary>
    /// Read only to pick up the X-Client-Instance-Id header. With no current HTTP context, the
    /// sender id stays null.
    /// </summary>
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

    public DeleteFileCommandHandler(
        IFileRepository fileRepository,
        IVirtualFolderRepository virtualFolderRepository,
        IFileVersionRepository fileVersionRepository,
        IFileLockRepository fileLockRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IStorageAdapter storageAdapter,
        IVFSNotificationService notificationService,
        ILogger<DeleteFileCommandHandler> logger,
        IL3CacheService l3CacheService,
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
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
    /// Обработка команды удаления файла или папки
    /// </summary>
    public async Task<DeleteFileCommandResult> Handle(DeleteFileCommand request, CancellationToken cancellationToken)
    {
        // Per-tab фильтр самоотзыва SignalR: клиент передаёт X-Client-Instance-Id,
        // echo-уведомления не доставляются самой вкладке-инициатору.
        Guid? senderClientInstanceId = null;
        // Outside an HTTP request, or with no header, this gives null. TryParse returns false on
        // null or a malformed value, so the notification then carries no sender id.
        var clientInstanceIdHeader = _httpContextAccessor.HttpContext?.Request.Headers["X-Client-Instance-Id"].FirstOrDefault();
        if (Guid.TryParse(clientInstanceIdHeader, out var parsedClientInstanceId))
        {
            senderClientInstanceId = parsedClientInstanceId;
        }

        // Exceptions raised from here on reach the caller unchanged only if they are
        // ArgumentException, UnauthorizedAccessException or FileNotFoundException. The filter at
        // the end wraps every other kind.
        try
        {
            _logger.LogInformation(
                "Обработка команды удаления: путь={Path}, рекурсивно={Recursive}, принудительно={ForceDelete}, мягкое={SoftDelete}",
                request.VirtualPath, request.Recursive, request.ForceDelete, request.SoftDelete);

            // *** РАННЯЯ ОСТАНОВКА: ИГНОРИРУЕМ ВРЕМЕННЫЕ ФАЙЛЫ OFFICE, .MUN И СИСТЕМНЫЕ ФАЙЛЫ ***
            var fileNameOnly = Path.GetFileName(request.VirtualPath);
            // Extension of the bare name, used only by the hex-name rule below. "report.docx"
            // gives ".docx", while "1A2B3C4D" has none.
            var extension = Path.GetExtension(fileNameOnly);
            // Lower-cased forward-slash form, used only for the system-resources match.
            // "\Data\SystemResources\x" becomes "/data/systemresources/x", which contains
            // "/systemresources/".
            var normalizedCheckPath = request.VirtualPath.Replace('\\', '/').ToLowerInvariant();

            // Names matched here never reach the user check or the database and get a simulated
            // success. An extension-less 8-character hex name with a letter, such as "1A2B3C4D"
            // but not the folder "20240115", is also treated as temporary.
            var isOfficeTempFile = fileNameOnly.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) ||
                              fileNameOnly.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) ||
                              fileNameOnly.StartsWith("~$", StringComparison.OrdinalIgnoreCase) ||
                              fileNameOnly.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                              fileNameOnly.EndsWith(".TMP", StringComparison.Ordinal) ||
                              fileNameOnly.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                              (string.IsNullOrEmpty(extension) && fileNameOnly.Length == 8 && System.Text.RegularExpressions.Regex.IsMatch(fileNameOnly, @"^(?=.*[A-Fa-f])[0-9A-Fa-f]{8}$"));
            // Файлы .mun и файлы из папки системных ресурсов не удаляем:
            // для них возвращается симулированный успешный ответ.
            var isSystemResourceFile = fileNameOnly.EndsWith(".mun", StringComparison.OrdinalIgnoreCase) ||
                                       normalizedCheckPath.Contains("/systemresources/") ||
                                       normalizedCheckPath.EndsWith("/systemresources");

            // This early return comes before the user check, so any caller gets the simulated
            // result for these names. That result has an empty FileId and zero counts, and nothing
            // is looked up or removed.
            if (isOfficeTempFile || isSystemResourceFile)
            {
                _logger.LogDebug(
                    "📝 DeleteFile: Обнаружен временный файл Office/MUI/системный файл: {FileName}. Возвращаем фейковый успешный ответ.",
                    fileNameOnly);

                return new DeleteFileCommandResult
                {
                    FileId = Guid.Empty,
                    DeletedPath = request.VirtualPath,
                    WasDirectory = false,
                    DeletedFilesCount = 0,
                    DeletedDirectoriesCount = 0,
                    TotalDeletedBytes = 0,
                    DeletedAt = DateTime.UtcNow,
                    DeletedPaths = new List<string>(),
                    IsSoftDelete = false,
                    Warnings = new List<string>(),
                    Message = "Временный файл Office - операция симулирована"
                };
            }

            // Проверяем авторизацию пользователя
            var currentUserId = _currentUserService.UserId;
            // From here on, currentUserId.Value is used without further null checks.
            if (currentUserId == null)
            {
                throw new UnauthorizedAccessException("Пользователь не авторизован");
            }

            // *** НОРМАЛИЗАЦИЯ ПУТИ: гарантируем ведущий слэш (Desktop VFS протокол) ***
            var normalizedPath = request.VirtualPath.Replace('\\', '/');
            // Example: "Docs\a.txt" becomes "/Docs/a.txt". A trailing slash is kept, and it takes
            // part in the lookups and in the directory checks below.
            if (!normalizedPath.StartsWith('/')) normalizedPath = "/" + normalizedPath;

            // *** УМНОЕ ОПРЕДЕЛЕНИЕ ТИПА: файл или папка? ***
            var pathSegments = normalizedPath.Trim('/').Split('/');
            // This guess only sets the lookup order. "/Docs" or "/Docs/x/" is tried as a folder
            // first, and "/Docs/a.txt" as a file first. A top-level file such as "/a.txt" also has
            // one segment, so it is found through the files fallback.
            var seemsLikeDirectory = normalizedPath.EndsWith('/') || pathSegments.Length == 1;

            VirtualFolder? virtualFolder = null;
            BrameLor.Domain.Entities.File? file = null;

            if (seemsLikeDirectory)
            {
                // === УДАЛЕНИЕ ПАПКИ: проверяем virtual_folders → files ===
                _logger.LogDebug("📁 DeleteFile: Проверяем virtual_folders для вероятной папки: {Path}", normalizedPath);
                virtualFolder = await _virtualFolderRepository.GetByPathAsync(normalizedPath, cancellationToken);

                if (virtualFolder == null)
                {
                    // Fallback: если не найдено в virtual_folders, проверяем files (legacy fallback case)
                    file = await _fileRepository.GetByPathAsync(normalizedPath, cancellationToken);
                }
                else
                {
                    _logger.LogInformation("✅ DeleteFile: Найдена папка в virtual_folders: {FolderId}, Path={Path}", virtualFolder.Id, virtualFolder.Path);
                }
            }
            else
            {
                // === УДАЛЕНИЕ ФАЙЛА: сначала проверяем files, потом fallback в virtual_folders ===
                file = await _fileRepository.GetByPathAsync(normalizedPath, cancellationToken);

                // A files-table miss for a file-like path falls back to the virtual-folder table.
                // That way a nested folder path without a trailing slash, such as "/Docs/Sub", is
                // still found.
                if (file == null)
                {
                    _logger.LogDebug("📁 DeleteFile: Файл не найден в files, проверяем virtual_folders для пути: {Path}", normalizedPath);
                    virtualFolder = await _virtualFolderRepository.GetByPathAsync(normalizedPath, cancellationToken);

                    if (virtualFolder != null)
                    {
                        _logger.LogInformation("✅ DeleteFile: Найдена папка в virtual_folders: {FolderId}, Path={Path}", virtualFolder.Id, virtualFolder.Path);
                    }
                }
            }

            // Both lookups miss only when neither table has the exact normalized path. This
            // exception passes through the outer filter unchanged.
            if (file == null && virtualFolder == null)
            {
                _logger.LogWarning("❌ DeleteFile: Ни файл, ни папка не найдены: {Path}", normalizedPath);
                throw new FileNotFoundException($"Файл или папка не найдены: {normalizedPath}");
            }

            // Проверяем права на удаление
            if (file != null)
            {
                // Permission is checked against the found entity's id. A folder goes through the
                // same service with its VirtualFolder id, the same id DeleteVirtualFolderAsync
                // later uses to remove permission rows.
                var permissionResult = await _filePermissionService.CheckPermissionAsync(
                    currentUserId.Value, 
                    file.Id, 
                    FilePermissionType.Delete, 
                    cancellationToken);

                if (!permissionResult.IsAllowed)
                {
                    throw new UnauthorizedAccessException($"Пользователь {currentUserId} не имеет прав на удаление файла {file.Id}");
                }
            }
            else if (virtualFolder != null)
            {
                // *** ПРОВЕРКА ПРАВ: Используем существующий FilePermissionService для безопасности ***
                var permissionResult = await _filePermissionService.CheckPermissionAsync(
                    currentUserId.Value, 
                    virtualFolder.Id, 
                    FilePermissionType.Delete, 
                    cancellationToken);

                if (!permissionResult.IsAllowed)
                {
                    throw new UnauthorizedAccessException($"Пользователь {currentUserId} не имеет прав на удаление папки {virtualFolder.Id}");
                }
                
                _logger.LogDebug("📁 DeleteFile: Права на удаление папки {FolderId} проверены успешно", virtualFolder.Id);
            }

            // Shared accumulators: every helper, at any depth of recursion, appends to these same
            // lists. All entries share the single timestamp taken here.
            var deletedItems = new List<DeletedItemInfo>();
            var warnings = new List<string>();
            var deletionTime = DateTime.UtcNow;

            // *** ЗАЩИТА ДЛЯ ВИРТУАЛЬНЫХ ПАПОК ***
            if (virtualFolder != null)
            {
                // === УДАЛЕНИЕ ВИРТУАЛЬНОЙ ПАПКИ ===
                
                // *** CRITICAL: НЕЛЬЗЯ УДАЛЯТЬ КОРНЕВУЮ ПАПКУ ПРОЕКТА ***
                if (virtualFolder.IsRoot())
                {
                    _logger.LogWarning("🚫 Попытка удалить корневую папку проекта: {Path}, FolderId={FolderId}", 
                        virtualFolder.Path, virtualFolder.Id);
                    throw new UnauthorizedAccessException("Невозможно удалить корневую папку проекта");
                }
                
                // Only the folder named in the request is checked with IsRoot. Its descendants are
                // removed by the recursion without that check.
                await DeleteVirtualFolderAsync(virtualFolder, request, deletedItems, warnings, currentUserId.Value, deletionTime, cancellationToken);
            }
            else if (file != null)
            {
                // === УДАЛЕНИЕ ФАЙЛА/ПАПКИ ИЗ files ===
                bool isDirectory = normalizedPath.EndsWith('/') || await IsDirectoryAsync(file, cancellationToken);

                // A files-table row counts as a directory when the path ends with a slash or other
                // rows sit beneath it. An empty directory row with no trailing slash therefore
                // goes through DeleteSingleFileAsync and is reported as a file.
                if (isDirectory)
                {
                    await DeleteDirectoryAsync(file, request, deletedItems, warnings, currentUserId.Value, deletionTime, cancellationToken);
                }
                else
                {
                    await DeleteSingleFileAsync(file, request, deletedItems, warnings, currentUserId.Value, deletionTime, cancellationToken);
                }
            }

            // Сохраняем изменения перед формированием результата и инвалидацией кеша
            await _context.SaveChangesAsync(cancellationToken);

            // Фиксируем удаление в активности проекта:
            // размер файла — сумма размеров удалённых версий.
            var activityProjectId = file?.ProjectId ?? virtualFolder?.ProjectId;
            // Every helper that returns normally has added at least its target item. So this block
            // runs whenever the deleted entity has a project id.
            if (activityProjectId.HasValue && currentUserId.HasValue && deletedItems.Count > 0)
            {
                // AsNoTracking: the name is only read, so nothing extra enters the change tracker
                // ahead of the second save. A missing project gives a null name.
                var projectName = await _context.Projects
                    .AsNoTracking()
                    .Where(p => p.Id == activityProjectId.Value)
                    .Select(p => p.Name)
                    .FirstOrDefaultAsync(cancellationToken);
                // One activity item per deleted entry, named by its last path segment:
                // "/Docs/Sub/" trims to "/Docs/Sub" and gives "Sub". The size is the version total
                // for files and 0 for folders.
                var items = deletedItems
                    .Select(i => new Application.Dashboard.Common.VfsActivityItem(
                        System.IO.Path.GetFileName(i.Path.TrimEnd('/', '\\')),
                        i.Type == DeletedItemType.Directory,
                        i.Size))
                    .ToList();
                // The folder action is used only when every item is a directory. An empty folder
                // gives one directory item and "vfs_folders_deleted". A folder holding two files
                // gives three items and "vfs_files_deleted".
                var actionType = deletedItems.All(i => i.Type == DeletedItemType.Directory)
                    ? "vfs_folders_deleted"
                    : "vfs_files_deleted";
                Application.Dashboard.Common.ProjectActivityWriter.WriteVfsItems(
                    _context, activityProjectId.Value, currentUserId.Value, actionType, "VFS", projectName, items);
                // Commits whatever the activity writer added to the context. The deletions
                // themselves were saved before this block.
                await _context.SaveChangesAsync(cancellationToken);
            }

            // The result is built before the cache and notification steps, so their failures
            // cannot change the returned counts or warnings.
            var result = CreateResult(file, virtualFolder, deletedItems, warnings, deletionTime, request.SoftDelete);

            _logger.LogInformation("Удаление завершено: удалено файлов={FilesCount}, папок={DirsCount}, байт={TotalBytes}", 
                result.DeletedFilesCount, result.DeletedDirectoriesCount, result.TotalDeletedBytes);

            // Инвалидируем L3 (Redis) кеш для удаленного файла/папки
            if (file != null)
            {
                try
                {
                    // Invalidation by id applies only to a files-table match. A virtual folder is
                    // invalidated by path below.
                    await _l3CacheService.InvalidateFileAsync(file.Id, cancellationToken);
                    _logger.LogDebug("L3 Cache: Инвалидирован кеш для удаленного файла ID={FileId}", file.Id);
                }
                catch (Exception redisEx)
                {
                    _logger.LogWarning(redisEx, "Ошибка при инвалидации L3 кеша для файла ID={FileId}", file.Id);
                    // Продолжаем выполнение даже при ошибке Redis
                }
            }
            
            // *** ОПРЕДЕЛЯЕМ ТИП УДАЛЁННОГО ПУТИ ДО ИНВАЛИДАЦИИ ***
            var isDirectoryForInvalidation = virtualFolder != null || (file != null && normalizedPath.EndsWith('/'));
            
            // *** ИНВАЛИДИРУЕМ КЕШ РОДИТЕЛЬСКОЙ ПАПКИ ***
            // При удалении любого элемента нужно инвалидировать кеш родительской папки
            var parentPath = Path.GetDirectoryName(normalizedPath.Replace('\\', '/').TrimEnd('/'));
            // Example: "/Docs/a.txt" gives the parent "/Docs". The trailing slash is trimmed
            // first, so "/Docs/Sub/" yields "/Docs" rather than "/Docs/Sub".
            if (!string.IsNullOrEmpty(parentPath))
            {
                try
                {
                    await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
                    _logger.LogDebug("DeleteFile: L3 кеш инвалидирован для родительской папки: {ParentPath}", parentPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Ошибка при инвалидации L3 кеша для родительской папки: {ParentPath}", parentPath);
                }
            }

            // *** ИНВАЛИДИРУЕМ КЕШ САМОЙ ПАПКИ ***
            // При удалении папки нужно инвалидировать кеш самой папки
            if (isDirectoryForInvalidation)
            {
                // Here the deleted path itself is treated as a folder only for a virtual-folder
                // match or a trailing slash. A files-table directory found only by
                // IsDirectoryAsync does not reach this step. The notification below uses the same
                // flag.
                try
                {
                    await _l3CacheService.InvalidateFolderByPathAsync(normalizedPath, cancellationToken);
                    _logger.LogDebug("DeleteFile: L3 кеш инвалидирован для удалённой папки: {Path}", normalizedPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Ошибка при инвалидации L3 кеша удалённой папки: {Path}", normalizedPath);
                }
            }
            
            // *** ЕДИНООБРАЗНАЯ ЛОГИКА SIGNALR УВЕДОМЛЕНИЙ ***
            try
            {
                // *** УВЕДОМЛЯЕМ О ИЗМЕНЕНИЯХ (УДАЛЕНИЯХ) В VFS ***
                await _notificationService.NotifyVFSChangedAsync(
                    path: normalizedPath,
                    changeType: "Deleted",
                    isDirectory: isDirectoryForInvalidation,
                    oldPath: null,
                    fileId: file?.Id, // Передаем fileId для поддержки фильтрации Wopi Lock
                    senderClientInstanceId: senderClientInstanceId,
                    cancellationToken: cancellationToken);
                    
                _logger.LogDebug("📡 DeleteFile: SignalR уведомление отправлено для {Type} {Path}, FileId={FileId}",
                    isDirectoryForInvalidation ? "папки" : "файла", normalizedPath, file?.Id);
            }
            catch (Exception signalREx)
            {
                _logger.LogWarning(signalREx, "⚠️ DeleteFile: Не удалось отправить SignalR уведомление для пути {Path}", normalizedPath);
                // Не прерываем выполнение - SignalR не критично
            }

            // The cache and notification steps can only add log entries; they never add warnings
            // to this result.
            return result;
        }
        catch (Exception ex) when (!(ex is ArgumentException || ex is UnauthorizedAccessException || ex is FileNotFoundException))
        {
            // Everything the filter lets through is rewrapped as a new InvalidOperationException
            // carrying the path and the inner message. That includes the InvalidOperationException
            // raised for locks and non-empty folders, and any cancellation exception.
            _logger.LogError(ex, "Неожиданная ошибка при удалении: {Path}", request.VirtualPath);
            throw new InvalidOperationException($"Ошибка при удалении {request.VirtualPath}: {ex.Message}", ex);
        }
    }

    // *** ПРИВАТНЫЕ МЕТОДЫ ОПЕРАЦИЙ УДАЛЕНИЯ ***

    /// <summary>
    /// Удаление одного файла
    /// </summary>
    private async Task DeleteSingleFileAsync(
        BrameLor.Domain.Entities.File file,
        DeleteFileCommand request,
        List<DeletedItemInfo> deletedItems,
        List<string> warnings,
        long currentUserId,
        DateTime deletionTime,
        CancellationToken cancellationToken)
    {
        // Получаем все версии файла
        var fileVersions = await _fileVersionRepository.GetByFileIdAsync(file.Id, cancellationToken);
        // The size reported for the file is the sum over all versions: versions of 100, 200 and
        // 300 bytes give 600. It is reported even when DeleteAllVersions is false and the versions
        // stay.
        var totalSize = fileVersions.Sum(v => v.FileSize);

        // Проверяем блокировки
        var lockCheck = await _fileLockRepository.GetActiveByFileIdAsync(file.Id, cancellationToken);
        var wasLocked = lockCheck != null;

        var ownerHasLock = wasLocked && lockCheck!.UserId == currentUserId;
        // Three cases: with no lock, the deletion proceeds. With the caller's own lock, or with
        // ForceDelete, it proceeds and adds a warning. Another user's lock without ForceDelete
        // throws, and Handle then rewraps that exception.
        if (wasLocked && !ownerHasLock && !request.ForceDelete)
        {
            throw new InvalidOperationException($"Файл {file.Path} заблокирован пользователем {lockCheck!.User?.FullName ?? "Неизвестный"}");
        }

        if (wasLocked)
        {
            var cause = ownerHasLock ? "владельцем блокировки" : "принудительно (ForceDelete)";
            warnings.Add($"Файл {file.Path} удалён {cause}, блокировка снята");
            _logger.LogInformation(
                "🔓 DeleteSingleFileAsync: Снимаем блокировку {LockId} файла {FilePath} (причина: {Reason})",
                lockCheck!.Id, file.Path, cause);

            // Удаляем блокировку ДО удаления файла, чтобы избежать ошибки FK-констрейнта
            await _fileLockRepository.DeleteAsync(lockCheck.Id, cancellationToken);
        }

        // Удаляем физические файлы из хранилища (если требуется и не мягкое удаление)
        if (request.DeleteFromStorage && !request.SoftDelete)
        {
            // Storage objects are removed right away, before Handle saves. Each version is tried
            // on its own: a failure becomes a warning naming the version number instead of
            // stopping the loop. Versions with an empty NasPath are skipped.
            foreach (var version in fileVersions)
            {
                if (!string.IsNullOrEmpty(version.NasPath))
                {
                    try
                    {
                        await _storageAdapter.DeleteFileAsync(version.NasPath, cancellationToken);
                        _logger.LogDebug("Удален файл из хранилища: {StoragePath}", version.NasPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Не удалось удалить файл из хранилища: {StoragePath}", version.NasPath);
                        warnings.Add($"Не удалось удалить версию {version.VersionNumber} из хранилища");
                    }
                }
            }
        }

        // Удаляем все версии файла (если требуется и не мягкое удаление)
        if (request.DeleteAllVersions && !request.SoftDelete)
        {
            // Versions go through RemoveEntitySafely. A tracked instance with the same Id is
            // removed instead of a second instance being attached.
            foreach (var version in fileVersions)
            {
                RemoveEntitySafely(version, _context.FileVersions);
            }
        }

        // Удаляем разрешения файла
        var filePermissions = await _context.FilePermissions
            .Where(p => p.FileId == file.Id)
            .ToListAsync(cancellationToken);

        // Permission rows are removed in every mode, including a soft delete. They are only queued
        // until the context is saved.
        if (filePermissions.Count > 0)
        {
            _context.FilePermissions.RemoveRange(filePermissions);
            _logger.LogDebug("Удалено {Count} разрешений файла {FilePath}", filePermissions.Count, file.Path);
        }

        // Удаляем сам файл
        if (request.SoftDelete)
        {
            // Мягкое удаление
            RemoveEntitySafely(file, _context.Files);
        }
        else
        {
            // Полное удаление
            RemoveEntitySafely(file, _context.Files);
        }

        // Добавляем в список удаленных
        deletedItems.Add(new DeletedItemInfo
        {
            Id = file.Id,
            Path = file.Path,
            Type = DeletedItemType.File,
            Size = totalSize,
            WasLocked = wasLocked,
            VersionCount = fileVersions.Count
        });

        _logger.LogDebug("Файл удален: {Path} (размер: {Size} байт, версий: {Versions})", 
            file.Path, totalSize, fileVersions.Count);
    }

    /// <summary>
    /// Рекурсивное удаление каталога с обработкой всех вложенных элементов
    /// </summary>
    private async Task DeleteDirectoryAsync(
        BrameLor.Domain.Entities.File directory,
        DeleteFileCommand request,
        List<DeletedItemInfo> deletedItems,
        List<string> warnings,
        long currentUserId,
        DateTime deletionTime,
        CancellationToken cancellationToken)
    {
        // Если не рекурсивное удаление, проверяем что каталог пустой
        if (!request.Recursive)
        {
            // Non-recursive mode only checks whether any row lies under the directory path plus a
            // slash. A non-empty directory throws before anything is removed.
            var hasChildren = await _context.Files
                .AnyAsync(f => f.Path.StartsWith(directory.Path + "/"), cancellationToken);
            
            if (hasChildren)
            {
                throw new InvalidOperationException($"Папка {directory.Path} не пуста. Используйте Recursive=true для рекурсивного удаления.");
            }
        }
        else
        {
            // Рекурсивное удаление всех дочерних элементов
            var directoryPathPrefix = directory.Path.TrimEnd('/') + "/";
            // Loads every descendant, at any depth, in one query. childFilePaths lets the filter
            // and the loop below test ancestry in memory.
            var childFiles = await _context.Files
                .Where(f => f.Path.StartsWith(directoryPathPrefix))
                .ToListAsync(cancellationToken);

            // Filter example with prefix "/A/" and rows "/A/x.txt", "/A/B" and "/A/B/y.txt". The
            // first two have no slash after the prefix and are kept. "/A/B/y.txt" has the ancestor
            // row "/A/B", so it is left to the recursive call for "/A/B". A deep row with no
            // ancestor rows, such as a lone "/A/C/z.txt", is kept and deleted here as a file.
            var childFilePaths = new HashSet<string>(childFiles.Select(f => f.Path));
            
            // *** Сортируем по длине пути (от более длинных к более коротким) ***
            // И обрабатываем только НЕПОСРЕДСТВЕННЫЕ дочерние файлы, подкаталоги обрабатывает DeleteDirectoryAsync
            var directChildFiles = childFiles
                .Where(f => !f.Path.Substring(directoryPathPrefix.Length).Contains('/')
                    || !childFilePaths.Any(p => p != f.Path && f.Path.StartsWith(p.TrimEnd('/') + "/")))
                .OrderByDescending(f => f.Path.Length) // Сначала более длинные пути
                .ToList();
            
            // A kept row with rows beneath it, such as "/A/B" above "/A/B/y.txt", is treated as a
            // subdirectory and re-queries its own descendants. The others are deleted as single
            // files, so no row is processed twice.
            foreach (var childFile in directChildFiles)
            {
                // Проверяем НАПРЯМУЮ, являются ли наши childFilePaths подкаталогами текущего childFile
                var hasChildren = childFilePaths.Any(p => p.StartsWith(childFile.Path.TrimEnd('/') + "/"));
                
                if (hasChildren)
                {
                    // Рекурсивно удаляем подкаталог (вызывает DeleteDirectoryAsync)
                    var subRequest = new DeleteFileCommand
                    {
                        VirtualPath = childFile.Path,
                        Recursive = true,
                        ForceDelete = request.ForceDelete,
                        SoftDelete = request.SoftDelete,
                        DeleteAllVersions = request.DeleteAllVersions,
                        DeleteFromStorage = request.DeleteFromStorage
                    };
                    // The sub-request copies every deletion flag and sets Recursive, since this
                    // call already chose recursion.
                    await DeleteDirectoryAsync(childFile, subRequest, deletedItems, warnings, currentUserId, deletionTime, cancellationToken);
                }
                else
                {
                    await DeleteSingleFileAsync(childFile, request, deletedItems, warnings, currentUserId, deletionTime, cancellationToken);
                }
            }
        }

        // *** Удаляем физическую директорию НЕЗАВИСИМО от того, пустая ли она ***
        // После удаления всех файлов директория должна быть удалена полностью
        if (request.DeleteFromStorage && !request.SoftDelete)
        {
            try
            {
                // Storage paths are relative: "/A/B" becomes "A/B". A false return or an exception
                // only adds a warning; the database row is still removed below.
                var directoryStoragePath = directory.Path.TrimStart('/', '\\').Replace('\\', '/');
                var directoryDeleted = await _storageAdapter.DeleteDirectoryAsync(directoryStoragePath, recursive: true, cancellationToken);
                
                if (directoryDeleted)
                {
                    _logger.LogInformation("✅ Физическая директория успешно удалена: {DirectoryPath}", directoryStoragePath);
                }
                else
                {
                    _logger.LogWarning("⚠️ Не удалось удалить физическую директорию: {DirectoryPath}", directoryStoragePath);
                    warnings.Add($"Не удалось удалить физическую директорию {directory.Path}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при удалении физической директории: {DirectoryPath}", directory.Path);
                warnings.Add($"Не удалось удалить физическую директорию {directory.Path}: {ex.Message}");
            }
        }

        // Удаляем сам каталог
        if (request.SoftDelete)
        {
            // Мягкое удаление
            RemoveEntitySafely(directory, _context.Files);
        }
        else
        {
            // Полное удаление
            RemoveEntitySafely(directory, _context.Files);
        }

        // Добавляем в список удаленных
        deletedItems.Add(new DeletedItemInfo
        {
            Id = directory.Id,
            Path = directory.Path,
            Type = DeletedItemType.Directory,
            Size = 0, // Каталог не имеет размера
            WasLocked = false,
            VersionCount = 0
        });

        _logger.LogDebug("Папка удалена: {Path}", directory.Path);
    }
    
    /// <summary>
    /// Удаление виртуальной папки и всех её дочерних элементов
    /// </summary>
    private async Task DeleteVirtualFolderAsync(
        VirtualFolder virtualFolder,
        DeleteFileCommand request,
        List<DeletedItemInfo> deletedItems,
        List<string> warnings,
        long currentUserId,
        DateTime deletionTime,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Удаляем виртуальную папку: {Path}", virtualFolder.Path);

        // *** ПРОВЕРКА ДОЧЕРНИХ ЭЛЕМЕНТОВ ***
        if (!request.Recursive)
        {
            // Если не рекурсивное удаление, проверяем что папка пустая
            var childFolders = await _virtualFolderRepository.GetChildFoldersAsync(virtualFolder.Id, virtualFolder.ProjectId, cancellationToken);
            // Child folders are checked before files. Either kind of child makes the non-recursive
            // call throw before anything is removed.
            if (childFolders.Any())
            {
                throw new InvalidOperationException($"Папка '{virtualFolder.Path}' содержит дочерние папки. Используйте Recursive=true для рекурсивного удаления.");
            }

            var childFiles = await _fileRepository.GetByFolderPathAsync(virtualFolder.Path, virtualFolder.ProjectId, cancellationToken);
            if (childFiles.Any())
            {
                throw new InvalidOperationException($"Папка '{virtualFolder.Path}' содержит файлы. Используйте Recursive=true для рекурсивного удаления.");
            }
        }

        // *** РЕКУРСИВНОЕ УДАЛЕНИЕ ДОЧЕРНИХ ЭЛЕМЕНТОВ ***
        if (request.Recursive)
        {
            // Удаляем дочерние папки
            var childFolders = await _virtualFolderRepository.GetChildFoldersAsync(virtualFolder.Id, virtualFolder.ProjectId, cancellationToken);
            // Depth first: each child folder, with its own contents, is removed before this
            // folder's files. deletedItems therefore lists the deepest entries first and this
            // folder last. The same request, with Recursive still true, is passed down.
            foreach (var childFolder in childFolders)
            {
                await DeleteVirtualFolderAsync(childFolder, request, deletedItems, warnings, currentUserId, deletionTime, cancellationToken);
            }
            
            // Удаляем дочерние файлы
            var childFiles = await _fileRepository.GetByFolderPathAsync(virtualFolder.Path, virtualFolder.ProjectId, cancellationToken);
            // Files are matched by this folder's path and project. Each goes through the full
            // single-file path, including the lock check, which can throw and abort the whole
            // deletion.
            foreach (var childFile in childFiles)
            {
                await DeleteSingleFileAsync(childFile, request, deletedItems, warnings, currentUserId, deletionTime, cancellationToken);
            }
        }

        // *** УДАЛЯЕМ ФИЗИЧЕСКУЮ ДИРЕКТОРИЮ ИЗ ХРАНИЛИЩА ***
        if (request.DeleteFromStorage && !request.SoftDelete)
        {
            try
            {
                // Same relative form as for files-table directories: "/Docs/Sub" becomes
                // "Docs/Sub". This runs after all children have been handled.
                var directoryStoragePath = virtualFolder.Path.TrimStart('/', '\\').Replace('\\', '/');
                var directoryDeleted = await _storageAdapter.DeleteDirectoryAsync(directoryStoragePath, recursive: true, cancellationToken);
                
                if (directoryDeleted)
                {
                    _logger.LogInformation("✅ Физическая директория успешно удалена: {DirectoryPath}", directoryStoragePath);
                }
                else
                {
                    _logger.LogWarning("⚠️ Не удалось удалить физическую директорию: {DirectoryPath}", directoryStoragePath);
                    warnings.Add($"Не удалось удалить физическую директорию {virtualFolder.Path}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при удалении физической директории: {DirectoryPath}", virtualFolder.Path);
                warnings.Add($"Не удалось удалить физическую директорию {virtualFolder.Path}: {ex.Message}");
            }
        }

        // *** УДАЛЯЕМ РАЗРЕШЕНИЯ ПАПКИ ***
        var folderPermissions = await _context.FilePermissions
            .Where(p => p.FileId == virtualFolder.Id)
            .ToListAsync(cancellationToken);
        
        // Permission rows for a folder are stored with the folder id in FileId, the same id the
        // permission check in Handle used.
        if (folderPermissions.Any())
        {
            _context.FilePermissions.RemoveRange(folderPermissions);
            _logger.LogDebug("Удалено {Count} разрешений папки {FolderPath}", folderPermissions.Count, virtualFolder.Path);
        }

        // *** УДАЛЯЕМ ВИРТУАЛЬНУЮ ПАПКУ ***
        await _virtualFolderRepository.DeleteAsync(virtualFolder.Id, false, cancellationToken);

        // *** ДОБАВЛЯЕМ В СПИСОК УДАЛЕННЫХ ***
        deletedItems.Add(new DeletedItemInfo
        {
            Id = virtualFolder.Id,
            Path = virtualFolder.Path,
            Type = DeletedItemType.Directory,
            Size = 0, // Виртуальная папка не имеет размера
            WasLocked = false,
            VersionCount = 0
        });

        _logger.LogDebug("Виртуальная папка удалена: {Path}", virtualFolder.Path);
    }

    /// <summary>
    /// Проверка является ли файл каталогом
    /// </summary>
    private async Task<bool> IsDirectoryAsync(BrameLor.Domain.Entities.File file, CancellationToken cancellationToken)
    {
        // Проверяем есть ли дочерние элементы
        return await _context.Files
            .AnyAsync(f => f.Path.StartsWith(file.Path + "/"), cancellationToken);
    }

    /// <summary>
    /// Создание результата команды
    /// </summary>
    /// <returns>Результат удаления файла или папки</returns>
    private static DeleteFileCommandResult CreateResult(
        BrameLor.Domain.Entities.File? mainFile,
        VirtualFolder? virtualFolder,
        List<DeletedItemInfo> deletedItems,
        List<string> warnings,
        DateTime deletionTime,
        bool isSoftDelete)
    {
        // Counts come from the shared list, so nested items count too. A folder holding files of
        // 100 and 50 bytes gives 2 files, 1 folder and 150 bytes.
        var filesCount = deletedItems.Count(i => i.Type == DeletedItemType.File);
        var dirsCount = deletedItems.Count(i => i.Type == DeletedItemType.Directory);
        var totalBytes = deletedItems.Sum(i => i.Size);

        // *** ОПРЕДЕЛЯЕМ ПРАВИЛЬНЫЙ ID ДЛЯ РЕЗУЛЬТАТА ***
        var itemId = mainFile?.Id ?? virtualFolder?.Id ?? Guid.Empty;
        // Id and path of the requested item, preferring the files-table match. Handle throws when
        // both are null, so the empty fallbacks are not reached from it.
        var itemPath = mainFile?.Path ?? virtualFolder?.Path ?? "";

        // WasDirectory is true for a virtual folder, or when the entry recorded for this id is a
        // directory. A files-table row deleted as a single file reports false.
        return new DeleteFileCommandResult
        {
            FileId = itemId,
            DeletedPath = itemPath,
            WasDirectory = deletedItems.Any(i => i.Id == itemId && i.Type == DeletedItemType.Directory) || virtualFolder != null,
            DeletedFilesCount = filesCount,
            DeletedDirectoriesCount = dirsCount,
            TotalDeletedBytes = totalBytes,
            DeletedAt = deletionTime,
            DeletedPaths = deletedItems.Select(i => i.Path).ToList(),
            IsSoftDelete = isSoftDelete,
            Warnings = warnings,
            Message = $"Успешно удалено: {filesCount} файлов, {dirsCount} папок, всего {totalBytes} байт"
        };
    }

    /// <summary>
    /// Удаление сущности из DbContext с учетом уже отслеживаемых сущностей
    /// </summary>
    private void RemoveEntitySafely<TEntity>(TEntity entity, DbSet<TEntity> dbSet) where TEntity : class
    {
        // The context is reached through an interface. Only when it is an EF DbContext can its
        // change tracker be searched. A null entity is skipped in every branch.
        var dbContext = _context as DbContext;
        if (dbContext != null && entity != null)
        {
            try
            {
                // Получаем тип сущности
                var entityType = typeof(TEntity);
                
                // Проверяем, есть ли уже эта сущность в отслеживаемой коллекции
                var existingEntity = dbContext.ChangeTracker.Entries<TEntity>()
                    .FirstOrDefault(e => e.Entity == entity || EntityKeysEqual(e.Entity, entity));

                // Matching by reference or by Id finds an instance with the same key that is
                // already tracked. Removing that instance avoids attaching a second object with
                // the same key, which EF Core rejects.
                if (existingEntity != null && existingEntity.Entity != null)
                {
                    // Сущность уже отслеживается - удаляем её из коллекции
                    _logger.LogDebug("🗑️ Удаляем уже отслеживаемую сущность {EntityType}", entityType.Name);
                    dbSet.Remove(existingEntity.Entity);
                }
                else
                {
                    // Сущность не отслеживается - помечаем как удаленную
                    _logger.LogDebug("🗑️ Помечаем неотслеживаемую сущность как удаленную {EntityType}", entityType.Name);
                    // Setting the state to Deleted attaches the untracked instance and marks it,
                    // so the next SaveChangesAsync issues the delete.
                    dbContext.Entry(entity).State = EntityState.Deleted;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or attach falls back to DbSet.Remove. An exception
                // from that call is not caught here and propagates to Handle.
                _logger.LogWarning(ex, "🗑️ Fallback к стандартному удалению для {EntityType}", typeof(TEntity).Name);
                // В случае ошибки используем стандартный метод
                dbSet.Remove(entity);
            }
        }
        else if (entity != null)
        {
            // Если это не DbContext, используем стандартный метод
            dbSet.Remove(entity);
        }
    }

    /// <summary>
    /// Проверка равенства ключей двух сущностей
    /// </summary>
    private bool EntityKeysEqual<TEntity>(TEntity entity1, TEntity entity2) where TEntity : class
    {
        try
        {
            // Получаем первичный ключ через рефлексию (для File это Id)
            var idProperty = typeof(TEntity).GetProperty("Id");
            // Keys are compared through a property literally named Id, read by reflection. A type
            // without it never matches by key, only by reference.
            if (idProperty != null)
            {
                var id1 = idProperty.GetValue(entity1);
                var id2 = idProperty.GetValue(entity2);
                // object.Equals on the boxed values, so two Guid ids compare by value.
                return Equals(id1, id2);
            }
            return false;
        }
        catch
        {
            // Reflection errors count as a mismatch, so the caller marks the given instance
            // Deleted itself.
            return false;
        }
    }
}
