/*
 * Applies an uploaded binary patch to a stored file version and reports the resulting version,
 * hash, size and traffic savings. Handle checks the caller, the file, write permission and the
 * base version, and optionally checks the patch hash. It then asks the versioning service to apply
 * the patch, reads the new content back to hash it and optionally compares that hash with the
 * expected one. After that it writes size and hash onto the file's current version and saves. Any
 * exception in this main path becomes a failed result instead of propagating. Parent-folder cache
 * invalidation and the change notification run afterwards, and a failure in either is only logged
 * as a warning.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Security.Cryptography;

namespace BrameLor.Application.VFS.Commands.UploadFilePatch;

/// <summary>
/// Обработчик команды применения патча к файлу
/// </summary>
public class UploadFilePatchCommandHandler : IRequestHandler<UploadFilePatchCommand, UploadFilePatchCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFileVersioningService _fileVersioningService;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// The only call on this context is SaveChangesAsync, which persists the size and hash written
    /// onto the current version.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IVFSNotificationService _notificationService;
    /// <summary>
    /// Used only to drop the cached listing of the patched file's parent folder.
    /// </summary>
    private readonly IL3CacheService _l3CacheService;
    private readonly ILogger<UploadFilePatchCommandHandler> _logger;
    /// <summary>
    /// Read only to take the X-Client-Instance-Id header for the change notification.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public UploadFilePatchCommandHandler(
        IFileRepository fileRepository,
        IFileVersionRepository fileVersionRepository,
        IFileVersioningService fileVersioningService,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IVFSNotificationService notificationService,
        IL3CacheService l3CacheService,
        ILogger<UploadFilePatchCommandHandler> logger,
        IHttpContextAccessor httpContextAccessor)
    {
        _fileRepository = fileRepository;
        _fileVersionRepository = fileVersionRepository;
        _fileVersioningService = fileVersioningService;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _context = context;
        _notificationService = notificationService;
        _l3CacheService = l3CacheService;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Обрабатывает команду применения патча к файлу
    /// </summary>
    public async Task<UploadFilePatchCommandResult> Handle(UploadFilePatchCommand request, CancellationToken cancellationToken)
    {
        // Starts before every check, so ProcessingTime on both success and failure includes
        // lookups and validation, not just patching.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        // Every exception thrown below, including the UnauthorizedAccessException and
        // FileNotFoundException raised here, is caught at the end and turned into a Success =
        // false result whose Message carries the exception text.
        try
        {
            _logger.LogInformation(
                "Начало применения патча для файла: {Path}, базовая версия: {BaseVersion}, размер патча: {PatchSize} байт",
                request.Path, request.BaseVersion, request.PatchData.Length);

            // 1. Проверяем авторизацию пользователя
            var userId = _currentUserService.UserId;
            // A missing user id fails before any repository access.
            if (!userId.HasValue)
            {
                throw new UnauthorizedAccessException("Пользователь не авторизован");
            }

            // 2. Находим файл по пути
            var file = await _fileRepository.GetByPathAsync(request.Path, cancellationToken);
            // The lookup uses the path exactly as given in the request.
            if (file == null)
            {
                throw new FileNotFoundException($"Файл не найден: {request.Path}");
            }

            // 3. Проверяем права на запись
            var permissionResult = await _filePermissionService.CheckPermissionAsync(
                userId.Value, 
                file.Id, 
                Domain.Entities.FilePermissionType.Write, 
                cancellationToken);
            
            // Needs Write on this particular file id.
            if (!permissionResult.IsAllowed)
            {
                throw new UnauthorizedAccessException($"Пользователь {userId} не имеет прав на запись файла {file.Id}");
            }

            // 4. Находим базовую версию
            var baseVersion = await _fileVersionRepository.GetByVersionNumberAsync(file.Id, request.BaseVersion, cancellationToken);
            // BaseVersion is the version number the patch was made against, looked up per file,
            // not a version id.
            if (baseVersion == null)
            {
                throw new InvalidOperationException($"Базовая версия {request.BaseVersion} не найдена для файла {file.Id}");
            }

            // Проверяем хеш патча если он передан
            if (!string.IsNullOrEmpty(request.PatchHash))
            {
                // Ours is lowercase hex and the comparison ignores case, so a client may send the
                // hash in either case.
                var computedPatchHash = ComputeSha256Hash(request.PatchData);
                if (!string.Equals(computedPatchHash, request.PatchHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Хеш патча не совпадает. Ожидался: {request.PatchHash}, получен: {computedPatchHash}");
                }
            }

            // 5. Применяем патч через сервис версионирования
            var patchApplicationStart = System.Diagnostics.Stopwatch.StartNew();
            
            // The author passed to the service is a User object built here. Only its Id comes from
            // the current user; the other fields are fixed text, and nothing is loaded from the
            // database.
            var newVersion = await _fileVersioningService.ApplyPatchAsync(
                baseVersion,
                request.PatchData,
                new Domain.Entities.User 
                { 
                    Id = userId.Value, 
                    FullName = "System User",
                    Email = "system@vfs.example",
                    UserSource = "internal"
                },
                cancellationToken);
                
            // This timer measures only the ApplyPatchAsync call and becomes
            // ServerPatchApplicationTime in the details.
            patchApplicationStart.Stop();

            // 6. Получаем новый контент файла для вычисления финального хеша
            var newFileContent = await _fileVersioningService.GetVersionContentAsync(newVersion, cancellationToken);

            // 7. Вычисляем результирующий хеш
            var newFileHash = ComputeSha256Hash(newFileContent);
            // The size comes from the bytes actually read back, not from the patch or the base
            // version.
            var newFileSize = newFileContent.Length;

            // Проверяем ожидаемый хеш результирующего файла
            if (!string.IsNullOrEmpty(request.ExpectedResultHash) && 
                !string.Equals(newFileHash, request.ExpectedResultHash, StringComparison.OrdinalIgnoreCase))
            {
                // This check runs after ApplyPatchAsync has returned. A mismatch skips
                // SaveChangesAsync below, but no step in this handler reverses what that call did.
                throw new InvalidOperationException(
                    $"Хеш результирующего файла не совпадает. Ожидался: {request.ExpectedResultHash}, получен: {newFileHash}");
            }

            // 8. Обновляем метаданные текущей версии файла
            var currentFileVersion = file.GetCurrentVersion();
            // GetCurrentVersion may return null; then no metadata is written here, and
            // SaveChangesAsync still runs.
            if (currentFileVersion != null)
            {
                currentFileVersion.FileSize = newFileSize;
                currentFileVersion.FileHash = newFileHash;
            }

            // 9. Сохраняем изменения
            await _context.SaveChangesAsync(cancellationToken);

            // 10. Рассчитываем статистики экономии трафика
            var originalFileSize = baseVersion.FileSize;
            var patchSize = request.PatchData.Length;
            // Savings are clamped at zero. For example, a 10,000-byte base with a 1,500-byte patch
            // saves 8,500 bytes at ratio 0.85, while a 12,000-byte patch saves 0. A zero-size base
            // gives ratio 0.0 rather than dividing by zero.
            var trafficSaved = Math.Max(0, originalFileSize - patchSize);
            var trafficSavingRatio = originalFileSize > 0 ? (double)trafficSaved / originalFileSize : 0.0;

            // The total is frozen here, so TotalOperationTime and ProcessingTime leave out the
            // cache invalidation and the notification below.
            stopwatch.Stop();

            // 11. Формируем детали применения патча
            var details = new PatchApplicationDetails
            {
                BaseVersionSize = originalFileSize,
                PatchSize = patchSize,
                ResultSize = newFileSize,
                ServerPatchApplicationTime = patchApplicationStart.Elapsed,
                TotalOperationTime = stopwatch.Elapsed,
                ChangeRatio = originalFileSize > 0 ? (double)patchSize / originalFileSize : 0.0
            };

            _logger.LogInformation(
                "Патч успешно применен для файла {FileId}: новая версия {NewVersion}, экономия трафика {TrafficSaved} байт ({TrafficSavingRatio:P1}), время обработки {ProcessingTime}ms",
                file.Id, newVersion.VersionNumber, trafficSaved, trafficSavingRatio, stopwatch.ElapsedMilliseconds);

            // 12. Инвалидируем кэш родительской папки
            var parentPath = System.IO.Path.GetDirectoryName(request.Path.Replace('\\', '/'));
            // Backslashes become '/' before the parent directory is taken. A null or empty parent
            // skips invalidation.
            if (!string.IsNullOrEmpty(parentPath))
            {
                try
                {
                    await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
                    _logger.LogDebug(
                        "⚡ UploadFilePatch: L3 кеш инвалидирован для родительской папки: {ParentPath}",
                        parentPath);
                }
                catch (Exception cacheEx)
                {
                    _logger.LogWarning(cacheEx,
                        "Ошибка при инвалидации L3 кеша для родительской папки: {ParentPath}",
                        parentPath);
                    // Не прерываем выполнение, ошибка кэша не критична
                }
            }

            // Отправляем SignalR уведомление о патче файла (WebDAV-операция)
            try
            {
                Guid? exceptClientId = null;
                var uploadContext = _httpContextAccessor.HttpContext;
                // A missing header, or one that does not parse as a GUID, leaves exceptClientId
                // null. The notification is then sent with no sender instance id.
                var uploadClientIdHeader = uploadContext?.Request.Headers["X-Client-Instance-Id"].FirstOrDefault();
                if (Guid.TryParse(uploadClientIdHeader, out var uploadParsedClientId))
                {
                    exceptClientId = uploadParsedClientId;
                }

                // The notification is sent only after the save has succeeded. Its own catch keeps
                // a delivery failure from turning the result into a failure.
                await _notificationService.NotifyVFSChangedAsync(
                    path: request.Path,
                    changeType: "Modified",
                    isDirectory: false,
                    oldPath: null,
                    fileId: file.Id,
                    senderClientInstanceId: exceptClientId,
                    cancellationToken: cancellationToken);

                _logger.LogDebug(
                    "📡 UploadFilePatch: SignalR уведомление отправлено для патча файла {Path}, FileId={FileId}",
                    request.Path, file.Id);
            }
            catch (Exception notifyEx)
            {
                _logger.LogWarning(notifyEx,
                    "⚠️ UploadFilePatch: Не удалось отправить SignalR уведомление для файла {Path}",
                    request.Path);
                // Не прерываем выполнение
            }

            // LockRemoved is always false and RemovedLockId always null on this path.
            return new UploadFilePatchCommandResult
            {
                Success = true,
                FileId = file.Id,
                NewVersionNumber = newVersion.VersionNumber,
                AppliedAt = DateTime.UtcNow,
                NewFileSize = newFileSize,
                NewFileHash = newFileHash,
                TrafficSaved = trafficSaved,
                TrafficSavingRatio = trafficSavingRatio,
                ProcessingTime = stopwatch.Elapsed,
                Message = "Патч успешно применен",
                Details = details,
                // Автоматическое снятие блокировки отсутствует в VFS (блокировки не существует)
                LockRemoved = false,
                RemovedLockId = null
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            
            _logger.LogError(ex,
                "Ошибка при применении патча для файла: {Path}, время обработки: {ProcessingTime}ms",
                request.Path, stopwatch.ElapsedMilliseconds);

            // FileId is Guid.Empty even when the file was found before the failure, and AppliedAt
            // holds the time of the failure.
            return new UploadFilePatchCommandResult
            {
                Success = false,
                FileId = Guid.Empty,
                NewVersionNumber = 0,
                AppliedAt = DateTime.UtcNow,
                NewFileSize = 0,
                NewFileHash = string.Empty,
                TrafficSaved = 0,
                TrafficSavingRatio = 0,
                ProcessingTime = stopwatch.Elapsed,
                Message = $"Ошибка при применении патча: {ex.Message}",
                Details = null,
                // При ошибке блокировка не снимается
                LockRemoved = false,
                RemovedLockId = null
            };
        }
    }

    /// <summary>
    /// Вычисляет SHA-256 хеш данных
    /// Унифицировано с сервером - используется нижний регистр (lowercase hex)
    /// </summary>
    private static string ComputeSha256Hash(byte[] data)
    {
        // Produces 64 lowercase hex characters, the same form the validator accepts for PatchHash
        // and ExpectedResultHash.
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(data);
        // Используем нижний регистр как на сервере (Convert.ToHexString + ToLowerInvariant)
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
