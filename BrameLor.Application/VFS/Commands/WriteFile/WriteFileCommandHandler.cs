/*
 * Writes bytes into an existing virtual file: it builds the full new content, stores it once
 * through the storage adapter and records it as a file version in the database. Handle first
 * answers early for temporary and system file names that have no server record. It then checks the
 * user and write permission, uses the latest version to decide between updating that version in
 * place and adding the next one, and merges partial writes with the stored bytes. The storage
 * write, the hash check and a single SaveChangesAsync run in that order; cache invalidation and
 * the change notification follow, and their failures are only logged.
 */
namespace BrameLor.Application.VFS.Commands.WriteFile;

using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.VFS.Common.Exceptions;
using BrameLor.Application.VFS.Common.Utilities;
using BrameLor.Domain.Entities;
using System.Security.Cryptography;
using Task = System.Threading.Tasks.Task;

/// <summary>
/// Обработчик команды записи файла
/// </summary>
public class WriteFileCommandHandler : IRequestHandler<WriteFileCommand, WriteFileCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Read to merge partial writes, and written once per request at the generated version path.
    /// </summary>
    private readonly IStorageAdapter _storageAdapter;
    private readonly IVFSNotificationService _notificationService;
    private readonly ILogger<WriteFileCommandHandler> _logger;
    /// <summary>
    /// Cleared for the written file and its parent folder after the database save; failures there
    /// do not fail the write.
    /// </summary>
    private readonly BrameLor.Application.VFS.Common.Interfaces.IL3CacheService _l3CacheService;
    private readonly IMetricsService _metricsService;
    /// <summary>
    /// Used only to read the client instance header that is forwarded with the change notification.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public WriteFileCommandHandler(
        IFileRepository fileRepository,
        IFileVersionRepository fileVersionRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IStorageAdapter storageAdapter,
        IVFSNotificationService notificationService,
        ILogger<WriteFileCommandHandler> logger,
        BrameLor.Application.VFS.Common.Interfaces.IL3CacheService l3CacheService,
        IMetricsService metricsService,
        IHttpContextAccessor httpContextAccessor)
    {
        _fileRepository = fileRepository;
        _fileVersionRepository = fileVersionRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _context = context;
        _storageAdapter = storageAdapter;
        _notificationService = notificationService;
        _logger = logger;
        _l3CacheService = l3CacheService;
        _metricsService = metricsService;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Обрабатывает команду записи файла
    /// </summary>
    public async Task<WriteFileCommandResult> Handle(
        WriteFileCommand request,
        CancellationToken cancellationToken)
    {
        // The try covers the whole write so the closing filter can wrap unexpected exceptions; the
        // four exception types it excludes propagate as thrown.
        try
        {
            _logger.LogInformation(
                "Обработка команды записи файла: путь={Path}, размер={Size} байт, смещение={Offset}",
                request.VirtualPath,
                request.Data.Length,
                request.Offset);

            // ==============================================================
            // ДИАГНОСТИКА OFFICE: обнаружение временных/системных файлов
            // ==============================================================
            var fileName = Path.GetFileName(request.VirtualPath);
            // ext is used only by the eight-hex-digit rule below, which requires a name with no
            // extension.
            var ext = Path.GetExtension(fileName);
            // Backslashes become slashes and case is folded, so the systemresources checks match
            // whatever the separator style or casing.
            var normalizedPath = request.VirtualPath.Replace('\\', '/').ToLowerInvariant();

            // Matches names that start with ~RF, ~WRL or ~$, names ending in .tmp in any case,
            // desktop.ini, and extensionless names of exactly eight hex digits such as 1A2B3C4D; a
            // name like 1A2B3C4G fails the regex.
            bool isOfficeTemp = fileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) ||
                                fileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) ||
                                fileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase) ||
                                fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                                fileName.EndsWith(".TMP", StringComparison.Ordinal) ||
                                fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                                (string.IsNullOrEmpty(ext) && fileName.Length == 8 && System.Text.RegularExpressions.Regex.IsMatch(fileName, "^[0-9A-Fa-f]{8}$"));

            // Treats the .mun extension, any path containing a systemresources folder segment, or
            // a path ending in that folder as a system file.
            bool isSystem = fileName.EndsWith(".mun", StringComparison.OrdinalIgnoreCase) ||
                            normalizedPath.Contains("/systemresources/") ||
                            normalizedPath.EndsWith("/systemresources");

            // Такие имена симулируются, только пока на сервере нет файла по этому пути:
            // существующий файл записывается как любой другой.
            if ((isOfficeTemp || isSystem) && await _fileRepository.GetByPathAsync(request.VirtualPath, cancellationToken) == null)
            {
                // This branch runs before the user check, so it answers without authentication;
                // the result carries a fresh random FileId, version 1 and an empty hash, and
                // nothing is stored, versioned, cached or notified.
                _logger.LogDebug("📝 WriteFile: Обнаружен временный файл Office/MUI/системный файл: {FileName}. Возвращаем фейковый успешный ответ БЕЗ записи.", fileName);
                return new WriteFileCommandResult
                {
                    FileId = Guid.NewGuid(),
                    BytesWritten = request.Data.Length,
                    NewFileSize = request.Data.Length,
                    NewVersionNumber = 1,
                    NewFileHash = string.Empty,
                    WrittenAt = DateTime.UtcNow,
                    Message = "Временный файл Office - операция симулирована"
                };
            }

            // 1. Получение текущего пользователя
            var userId = _currentUserService.UserId;
            // A null user id stops the request before the real file is looked up.
            if (userId == null)
            {
                throw new UnauthorizedAccessException("Пользователь не авторизован");
            }

            // 2. Получение информации о файле
            var file = await _fileRepository.GetByPathAsync(request.VirtualPath, cancellationToken);
            // For temporary or system names the path is looked up a second time here, since the
            // earlier lookup only fed the simulation check; a missing file is not created by this
            // handler.
            if (file == null)
            {
                throw new FileNotFoundException($"Файл не найден: {request.VirtualPath}");
            }

            // 3. Проверка прав на запись (ForceWrite позволяет записать без прав)
            var permissionCheck = await _filePermissionService.CheckPermissionAsync(
                userId.Value,
                file.Id,
                Domain.Entities.FilePermissionType.Write,
                cancellationToken);

            // The permission check always runs, but ForceWrite overrides a denial, so a user
            // without write rights still writes when the flag is set.
            if (!permissionCheck.IsAllowed && !request.ForceWrite)
            {
                throw new UnauthorizedAccessException(
                    $"Пользователь {userId} не имеет прав на запись файла {file.Id}");
            }

            // 4. Получение текущей версии файла
            var lastVersion = await _fileVersionRepository.GetLatestVersionAsync(file.Id, cancellationToken);

            // Пустая начальная версия (FileSize=0, FileHash=null): запись обновляет её,
            // а не создаёт новую версию
            bool draftCompleted = lastVersion != null
                && lastVersion.FileSize == 0
                && string.IsNullOrEmpty(lastVersion.FileHash);

            // Chunked upload: последующие чанки того же файла → патч к последней версии
            var isChunkedContinuation = lastVersion != null
                && lastVersion.FileSize > 0 && request.Offset > 0;

            // Append в конец (SVN save после chunked upload)
            var isAppend = lastVersion != null
                && lastVersion.FileSize > 0 && request.Offset == lastVersion.FileSize;

            // Запись с offset=0 без ExpectedHash, более короткая, чем текущее содержимое:
            // данные накладываются на начало файла, хвост сохраняется
            var isFullOverwritePatchAtStart = request.Offset == 0
                && string.IsNullOrEmpty(request.ExpectedHash)
                && request.Data.Length > 0
                && lastVersion != null
                && lastVersion.FileSize > 0
                && request.Data.Length < lastVersion.FileSize;

            // All four flags require an existing latest version, so the lastVersion! below is
            // non-null whenever this is true. Offset == FileSize > 0 also satisfies
            // isChunkedContinuation. Example: latest version 3 holds 100 bytes; a write of 50
            // bytes at offset 80 updates version 3, while a 150-byte write at offset 0 adds
            // version 4; with no versions at all the target is 1.
            var shouldUpdateExistingVersion = draftCompleted
                || isChunkedContinuation
                || isAppend
                || isFullOverwritePatchAtStart;

            // Chunked upload и in-place правки обновляют ту же запись вместо создания новой.
            var targetVersionNumber = shouldUpdateExistingVersion
                ? lastVersion!.VersionNumber
                : (lastVersion?.VersionNumber ?? 0) + 1;

            _logger.LogDebug(
                "WriteFile: lastVersion={LastVersion}, FileSize={FileSize}, Offset={Offset}, " +
                "isEmptyVersion={IsEmpty}, " +
                "isChunked={IsChunked}, isAppend={IsAppend}, isPatchAtStart={IsPatchAtStart}, shouldUpdate={ShouldUpdate}, targetVersion={TargetVersion}",
                lastVersion?.VersionNumber, lastVersion?.FileSize, request.Offset,
                draftCompleted, isChunkedContinuation, isAppend, isFullOverwritePatchAtStart, shouldUpdateExistingVersion, targetVersionNumber);

            // ------------------------------------------------------------------
            // 5. Определение финального содержимого
            // ------------------------------------------------------------------
            byte[] finalContent;
            // The merge path needs stored bytes, so it requires a latest version with nonzero
            // size; an empty draft or a missing version falls to the else branch even when Offset
            // is positive.
            if ((request.Offset > 0 || isFullOverwritePatchAtStart)
                && lastVersion != null && lastVersion.FileSize > 0)
            {
                // Base delay for the retry loop, multiplied by the attempt number.
                const int PartialWriteRetryDelayMs = 500;

                if (isFullOverwritePatchAtStart)
                {
                    _logger.LogInformation(
                        "PatchAtStart: merge первых {PatchLen} байт, сохраняем хвост FileSize={FileSize}, path={Path}",
                        request.Data.Length,
                        lastVersion!.FileSize,
                        request.VirtualPath);
                }


                _logger.LogDebug(
                    "Частичная запись файла: offset={Offset}, размер данных={DataSize}",
                    request.Offset, request.Data.Length);

                // Чтение существующего содержимого из NAS (единственный источник истины)
                try
                {
                    // Existing content is read from the latest version's storage path, not from
                    // the database, and the request's token can cancel this read.
                    var existingData = await _storageAdapter.RetrieveFileAsync(
                        lastVersion.NasPath,
                        cancellationToken);

                    // The result keeps the old length unless the write reaches past it. Example:
                    // 100 stored bytes with 50 written at offset 80 give max(100, 130) = 130
                    // bytes; a patch at start of 40 bytes over 100 keeps 100.
                    var totalSize = Math.Max(existingData.Length, (int)request.Offset + request.Data.Length);
                    finalContent = new byte[totalSize];

                    // Old bytes are copied first, so the new data copied second overwrites the
                    // overlapping range and leaves the rest intact.
                    Buffer.BlockCopy(existingData, 0, finalContent, 0, existingData.Length);
                    Buffer.BlockCopy(request.Data, 0, finalContent, (int)request.Offset, request.Data.Length);

                    _logger.LogInformation(
                        "Частичная запись выполнена: старый размер={OldSize}, новый размер={NewSize}, offset={Offset}",
                        existingData.Length, finalContent.Length, request.Offset);
                }
                catch (Exception ex)
                {
                    // Any failure of the first read, including cancellation, lands here; if the
                    // token is already cancelled, the first delay below throws and ends the
                    // request.
                    _logger.LogWarning(ex,
                        "Не удалось прочитать старую версию файла для частичной записи (offset={Offset}). " +
                        "Retry через 500ms...",
                        request.Offset);

                    // Retry: предыдущий чанк может ещё не быть записан на диск (eventually consistent NAS).
                    // Ждём и пытаемся прочитать снова. Это предотвращает перезапись реального содержимого
                    // пустым фоллбэком при гонке между двумя чанками chunked upload.
                    byte[]? oldContentRetry = null;
                    // Delays grow as 500, 1000 and 1500 ms, so three failed attempts add about
                    // three seconds before the request is rejected.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        // The delay observes the request's token, so cancellation ends the retries
                        // with an exception from the delay.
                        await Task.Delay(PartialWriteRetryDelayMs * attempt, cancellationToken);
                        try
                        {
                            // The retry read passes CancellationToken.None, so once started it is
                            // not cut short by the request's token.
                            oldContentRetry = await _storageAdapter.RetrieveFileAsync(
                                lastVersion!.NasPath, CancellationToken.None);
                            _logger.LogInformation(
                                "Retry #{Attempt}: успешно прочитана старая версия файла ({Size} байт)",
                                attempt, oldContentRetry.Length);
                            // The first successful read ends the loop and skips the remaining
                            // attempts.
                            break;
                        }
                        catch (Exception retryEx)
                        {
                            _logger.LogWarning(retryEx,
                                "Retry #{Attempt}: не удалось прочитать старую версию файла",
                                attempt);
                        }
                    }

                    // Same merge as the first attempt, applied to the bytes from the successful
                    // retry.
                    if (oldContentRetry != null)
                    {
                        var totalSize = Math.Max(oldContentRetry.Length, (int)request.Offset + request.Data.Length);
                        finalContent = new byte[totalSize];
                        Buffer.BlockCopy(oldContentRetry, 0, finalContent, 0, oldContentRetry.Length);
                        Buffer.BlockCopy(request.Data, 0, finalContent, (int)request.Offset, request.Data.Length);
                    }
                    else
                    {
                        // КРИТИЧЕСКОЕ: ВСЕ retry неудачны — НЕ перезаписываем файл пустым!
                        // Это предотвращает LOST UPDATE при сетевых задержках/ошибках NAS
                        _logger.LogError(
                            "Все retry неудачны для частичной записи offset={Offset}, path={Path}. " +
                            "Отклоняем запрос.",
                            request.Offset, request.VirtualPath);
                        // Rejecting here, instead of storing only the new bytes, keeps the stored
                        // content from being replaced by a zero-filled buffer; as an
                        // InvalidOperationException it passes the outer filter unwrapped.
                        throw new InvalidOperationException(
                            $"Не удалось прочитать предыдущий чанк для склейки (offset={request.Offset}). " +
                            $"Предыдущий чанк ещё не записан на диск. Повторите запрос.");
                    }
                }
            }
            else
            {
                // Полная перезапись: новые данные становятся единственным содержимым файла
                // (при offset > 0 данные размещаются по смещению, начало заполняется нулями).
                _logger.LogDebug("Полная запись файла: размер данных={DataSize}", request.Data.Length);
                // Reached when there is no latest version, when the latest version is empty, or
                // when an offset-0 write is not a patch at start.
                if (request.Offset > 0)
                {
                    // Example: 5 bytes at offset 10 produce 15 bytes, the first 10 of them zero.
                    finalContent = new byte[(int)request.Offset + request.Data.Length];
                    Buffer.BlockCopy(request.Data, 0, finalContent, (int)request.Offset, request.Data.Length);
                }
                else
                {
                    // The request's array itself becomes the content; it is what gets stored,
                    // hashed and measured below.
                    finalContent = request.Data;
                }
            }
            // file.ProjectId is read through .Value, so the file needs a project id; a project
            // that is not found passes a null name to the path generator.
            var project = await _context.Projects.FindAsync(new object[] { file.ProjectId.Value }, cancellationToken);

            // ------------------------------------------------------------------
            // 6. Запись в NAS (один раз)
            // ------------------------------------------------------------------
            var storagePath = VFSPathGenerator.GenerateVersionPath(
                request.VirtualPath, project?.Name, targetVersionNumber);
            // Overwrite is allowed only when the version is being updated and its old storage
            // path, normalized and compared ignoring case, equals the newly generated one; a new
            // version, or an update whose path changed, passes allowOverwrite as false.
            var shouldReplaceStorageObject = shouldUpdateExistingVersion
                && string.Equals(
                    VFSPathGenerator.NormalizeStoragePath(lastVersion?.NasPath),
                    VFSPathGenerator.NormalizeStoragePath(storagePath),
                    StringComparison.OrdinalIgnoreCase);

            // This is the only storage write per request, and it happens before the hash check and
            // the database save.
            await _storageAdapter.StoreFileAsync(finalContent, storagePath, cancellationToken,
                allowOverwrite: shouldReplaceStorageObject);

            // The hash covers the whole final content, not only the bytes sent in this request.
            var fileHash = ComputeHash(finalContent);

            if (!string.IsNullOrEmpty(request.ExpectedHash))
            {
                // For nonzero offsets the expected hash is not compared at all, only logged as
                // ignored.
                if (request.Offset != 0)
                {
                    _logger.LogWarning(
                        "WriteFile: ExpectedHash проигнорирован для частичной записи offset={Offset}, path={Path}",
                        request.Offset, request.VirtualPath);
                }
                else if (!string.Equals(fileHash, request.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatch throws after the content is stored but before any database change
                    // is saved.
                    throw new InvalidOperationException(
                        $"Хеш файла после записи ({fileHash}) не соответствует ожидаемому ({request.ExpectedHash})");
                }
            }

            // One timestamp serves as both the new version's CreatedAt and the result's WrittenAt.
            var now = DateTime.UtcNow;

            // ==================================================================
            // ОПРЕДЕЛЯЕМ: обновлять существующую версию или создавать новую
            // ==================================================================
            int finalVersionNumber;

            if (shouldUpdateExistingVersion)
            {
                _logger.LogInformation(
                    "WriteFile: Обновляем существующую версию {VersionNumber} для файла {FileId}",
                    lastVersion!.VersionNumber, file.Id);

                // Обновляем существующую версию вместо создания новой
                lastVersion.FileSize = finalContent.Length;
                // Updating in place keeps the version number, creator and CreatedAt, and replaces
                // the size, hash, path, description and major flag.
                lastVersion.FileHash = fileHash;
                lastVersion.NasPath = storagePath;
                // Without a description, the text records the byte count and offset, for example
                // 50 bytes at offset 80.
                lastVersion.ChangeDescription = request.ChangeDescription ?? $"Запись {request.Data.Length} байт с offset {request.Offset}";
                lastVersion.IsMajorVersion = request.IsMajorVersion;

                // Marked as modified only; nothing reaches the database until SaveChangesAsync
                // below.
                _context.FileVersions.Update(lastVersion);
                finalVersionNumber = lastVersion.VersionNumber;
            }
            else
            {
                // Создание новой версии в БД
                var fileVersion = new Domain.Entities.FileVersion
                {
                    Id = Guid.NewGuid(),
                    FileId = file.Id,
                    VersionNumber = targetVersionNumber,
                    FileSize = finalContent.Length,
                    FileHash = fileHash,
                    CreatedAt = now,
                    CreatedById = userId.Value,
                    ChangeDescription = request.ChangeDescription ?? $"Запись {request.Data.Length} байт с offset {request.Offset}",
                    IsMajorVersion = request.IsMajorVersion,
                    NasPath = storagePath
                };

                // The new version takes targetVersionNumber, which is the latest number plus one,
                // or 1 when no version exists.
                _context.FileVersions.Add(fileVersion);
                finalVersionNumber = targetVersionNumber;
            }

            // This single save commits either the updated version or the added one.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Файл успешно записан: ID={FileId}, версия={Version}, размер файла={FileSize} байт, записано данных={DataSize} байт с offset {Offset}, обновление существующей={UpdateExisting}",
                file.Id, finalVersionNumber, finalContent.Length, request.Data.Length, request.Offset, shouldUpdateExistingVersion);

            // Запись метрик
            _metricsService.IncrementVfsOperation("Write");
            // Metrics record the full final size, not the request's byte count; after a 50-byte
            // write into a 130-byte file, both calls count 130.
            _metricsService.RecordVfsBytes("Write", finalContent.Length);
            _metricsService.IncrementFileUpload(finalContent.Length);

            // Инвалидация L3 кеша после записи файла
            try
            {
                // A failure here is logged and swallowed; the write is already saved at this
                // point.
                await _l3CacheService.InvalidateFileAsync(file.Id, cancellationToken);
                _logger.LogDebug("L3 Cache: Инвалидирован кеш для файла ID={FileId}", file.Id);
            }
            catch (Exception cacheEx)
            {
                _logger.LogWarning(cacheEx,
                    "Ошибка при инвалидации L3 кеша для файла ID={FileId}",
                    file.Id);
            }

            // Инвалидация L3 кеша для родительской папки — у неё изменилась LastModified
            var parentPath = System.IO.Path.GetDirectoryName(request.VirtualPath.Replace('\\', '/'));
            // A virtual path with no directory part yields an empty parent, and folder
            // invalidation is skipped.
            if (!string.IsNullOrEmpty(parentPath))
            {
                try
                {
                    await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
                    _logger.LogDebug("⚡ WriteFile: L3 кеш инвалидирован для родительской папки: {ParentPath}", parentPath);
                }
                catch (Exception cacheEx)
                {
                    _logger.LogWarning(cacheEx,
                        "Ошибка при инвалидации L3 кеша для родительской папки: {ParentPath}",
                        parentPath);
                }
            }

            // Отправка SignalR уведомления об изменении файла
            try
            {
                // Stays null when the header is missing or is not a valid GUID.
                Guid? writeInstanceId = null;
                // The header is read from the current HTTP request; without an HTTP context the
                // value is null.
                var writeInstanceIdStr = _httpContextAccessor.HttpContext?.Request.Headers["X-Client-Instance-Id"].FirstOrDefault();
                if (Guid.TryParse(writeInstanceIdStr, out var writeInstanceGuid))
                    writeInstanceId = writeInstanceGuid;

                // The notification carries the path, the change kind Modified, the file id and the
                // caller's instance id; if it fails, the failure is logged and the write still
                // succeeds.
                await _notificationService.NotifyVFSChangedAsync(
                    request.VirtualPath,
                    "Modified",
                    false,
                    null,
                    file.Id,
                    writeInstanceId,
                    cancellationToken);

                _logger.LogDebug("📡 WriteFile: SignalR уведомление отправлено для записи в файл {Path}, FileId={FileId}",
                    request.VirtualPath, file.Id);
            }
            catch (Exception notifyEx)
            {
                _logger.LogWarning(notifyEx, "⚠️ WriteFile: Не удалось отправить SignalR уведомление для файла {Path}",
                    request.VirtualPath);
            }

            // NewFileSize reports the merged length while BytesWritten reports only the request's
            // data length; Message tells whether the version was updated or created.
            return new WriteFileCommandResult
            {
                FileId = file.Id,
                NewVersionNumber = finalVersionNumber,
                NewFileSize = finalContent.Length,
                NewFileHash = fileHash,
                WrittenAt = now,
                BytesWritten = request.Data.Length,
                Message = shouldUpdateExistingVersion
                    ? $"Обновлена версия {finalVersionNumber}: записано {request.Data.Length} байт с offset {request.Offset} в файл {request.VirtualPath}"
                    : $"Создана версия {finalVersionNumber}: записано {request.Data.Length} байт с offset {request.Offset} в файл {request.VirtualPath}"
            };
        }
        catch (Exception ex) when (
            ex is not ArgumentException &&
            ex is not UnauthorizedAccessException &&
            ex is not FileNotFoundException &&
            ex is not InvalidOperationException)
        {
            // Only exceptions outside the four excluded types get here; they are logged and
            // rethrown as InvalidOperationException, with the path in the message and the original
            // as the inner exception.
            _logger.LogError(ex, "Неожиданная ошибка при записи файла: {Path}",
                request.VirtualPath);
            throw new InvalidOperationException(
                "Ошибка при записи файла " + request.VirtualPath + ": " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Вычисляет хеш данных
    /// </summary>
    private static string ComputeHash(byte[] data)
    {
        // Returns 64 lowercase hex characters, the form compared against ExpectedHash ignoring
        // case.
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(data);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Определяет тип содержимого по расширению файла
    /// </summary>
    private static string DetermineMimeType(string filePath)
    {
        // The extension is lowercased before matching, so .PDF maps the same way as .pdf.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Names with an unlisted extension, or none, fall back to application/octet-stream.
        return extension switch
        {
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".xml" => "application/xml",
            ".html" => "text/html",
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".dwg" => "application/acad",
            ".dxf" => "application/dxf",
            _ => "application/octet-stream"
        };
    }
}
