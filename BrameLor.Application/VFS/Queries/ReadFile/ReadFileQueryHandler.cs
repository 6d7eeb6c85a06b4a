/*
 * Reads the bytes of a stored file version for the current user and returns all of them or a
 * slice. The request passes through a shortcut for Office temporary names, a lookup by path, a
 * Read permission check, a version pick (the one asked for or the latest), an offset check, and a
 * shortcut for empty files. Content then comes from storage either as a ranged fetch for large
 * files or as a full fetch that is written to the L3 cache before being trimmed. An optional
 * SHA-256 hash and metadata are added, and read metrics are recorded for each successful read.
 * Argument, access and not-found errors pass through unchanged, and any other exception is
 * rethrown as InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Commands;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Queries.ReadFile;

/// <summary>
/// Обработчик запроса чтения файла
/// </summary>
public class ReadFileQueryHandler : IRequestHandler<ReadFileQuery, ReadFileQueryResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStorageAdapter _storageAdapter;
    private readonly ILogger<ReadFileQueryHandler> _logger;
    /// <summary>
    /// Written to only when the whole file has been fetched from offset 0, so ranged and
    /// trimmed-only reads never populate it.
    /// </summary>
    private readonly IL3CacheService _l3CacheService;
    /// <summary>
    /// Counters are updated only on the successful path, after the data is final, so failed or
    /// short-circuited reads are not counted.
    /// </summary>
    private readonly IMetricsService _metricsService;

    public ReadFileQueryHandler(
        IFileRepository fileRepository,
        IFileVersionRepository fileVersionRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IStorageAdapter storageAdapter,
        ILogger<ReadFileQueryHandler> logger,
        IL3CacheService l3CacheService,
        IMetricsService metricsService)
    {
        _fileRepository = fileRepository;
        _fileVersionRepository = fileVersionRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _storageAdapter = storageAdapter;
        _logger = logger;
        _l3CacheService = l3CacheService;
        _metricsService = metricsService;
    }

    /// <summary>
    /// Обработка запроса
    /// </summary>
    public async Task<ReadFileQueryResult> Handle(ReadFileQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Обработка запроса чтения файла: путь={Path}, версия={Version}, смещение={Offset}, длина={Length}",
            request.VirtualPath, request.Version, request.Offset, request.Length);

        try
        {
            // 1. Проверяем аутентификацию пользователя
            var currentUserId = _currentUserService.UserId;
            // An unauthenticated caller gets UnauthorizedAccessException, which the catch filter
            // lets through without wrapping.
            if (currentUserId == null)
            {
                throw new UnauthorizedAccessException("Пользователь не авторизован");
            }

            // 2. Проверяем, не является ли файл временным файлом Office
            var fileName = Path.GetFileName(request.VirtualPath);
            // The extension is needed only by the hex-name rule, which requires a name with no
            // extension.
            var extension = Path.GetExtension(fileName);

            // Office создает временные файлы с разными паттернами
            var isTemporaryFile =
                fileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) || // ~RF и ~rf
                fileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) || // ~WRL*.tmp
                fileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase) || // ~$document.docx
                fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || // *.tmp
                fileName.EndsWith(".TMP", StringComparison.Ordinal) ||
                fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                (string.IsNullOrEmpty(extension) && fileName.Length == 8 &&
                 System.Text.RegularExpressions.Regex.IsMatch(fileName, "^[0-9A-Fa-f]{8}$")); // hex-имена (TmpHex)

            // Matching is by name: a path whose name ends in ".tmp", or is exactly eight hex
            // characters with no extension, gets an empty result with a fresh random FileId
            // while no file is stored under it; a stored file with such a name is read like any
            // other.
            if (isTemporaryFile && await _fileRepository.GetByPathAsync(request.VirtualPath, cancellationToken) == null)
            {
                _logger.LogDebug("📝 ReadFile: Обнаружен временный файл Office: {FileName}. Возвращаем пустой файл.", fileName);

                // Возвращаем пустой файл без ошибки - это стандартное поведение при сохранении
                return new ReadFileQueryResult
                {
                    Data = Array.Empty<byte>(),
                    FileId = Guid.NewGuid(), // Фиктивный ID для временного файла
                    TotalFileSize = 0,
                    FileHash = string.Empty,
                    Version = 1,
                    BytesRead = 0,
                    Offset = 0,
                    LastModifiedAt = DateTime.UtcNow
                };
            }

            // 3. Получаем файл по пути
            var file = await _fileRepository.GetByPathAsync(request.VirtualPath, cancellationToken);
            // A temporary-looking name reaches this point only when a file is stored under that
            // path, so for such names this check does not fire.
            if (file == null)
            {
                throw new FileNotFoundException($"Файл не найден: {request.VirtualPath}");
            }

            // 4. Проверяем права доступа (чтение требует права Read)
            var permissionResult = await _filePermissionService.CheckPermissionAsync(
                currentUserId.Value, file.Id, FilePermissionType.Read, cancellationToken);
            // Read permission is checked against the file id, so permissions apply to every
            // version of the file.
            if (!permissionResult.IsAllowed)
            {
                throw new UnauthorizedAccessException($"Пользователь {currentUserId} не имеет прав на чтение файла {file.Id}");
            }

            // 5. Получаем версию файла
            FileVersion? fileVersion;
            // A null Version means the latest version; a number asks for that exact version, and a
            // missing one is reported below.
            if (request.Version != null)
            {
                // Получаем конкретную версию
                fileVersion = await _fileVersionRepository.GetByVersionNumberAsync(
                    file.Id, request.Version.Value, cancellationToken);
            }
            else
            {
                // Получаем последнюю версию
                fileVersion = await _fileVersionRepository.GetLatestVersionAsync(file.Id, cancellationToken);
            }

            if (fileVersion == null)
            {
                // The message says whether the latest version or a numbered one was missing.
                var versionStr = request.Version == null ? "последняя версия" : $"версия {request.Version.Value}";
                throw new FileNotFoundException($"Версия файла не найдена: {request.VirtualPath} ({versionStr})");
            }

            // 6. Определяем длину для чтения
            var lengthToRead = request.Length ?? (fileVersion.FileSize - request.Offset);

            // 7. Проверяем корректность смещения
            if (request.Offset < 0 || request.Offset > fileVersion.FileSize)
            {
                // An offset equal to the size is allowed and yields zero bytes. For example, size
                // 100, offset 100 and no length give lengthToRead 0 and an empty Data.
                throw new ArgumentException($"Некорректное смещение: {request.Offset} (размер файла: {fileVersion.FileSize})");
            }

            // 8. Обработка пустых файлов (размер 0 байт)
            // NAS не может скачать пустой файл через DownloadToBytesAsync (ошибка NotFound),
            // т.к. файл физически не создаётся на NAS для пустых файлов.
            if (fileVersion.FileSize == 0)
            {
                // Storage is never called for a zero-size version. Offset can only be 0 here,
                // because any positive offset was rejected above.
                _logger.LogInformation("Файл пустой (размер 0 байт), возвращаем пустой массив: {Path}", request.VirtualPath);

                return new ReadFileQueryResult
                {
                    Data = Array.Empty<byte>(),
                    FileId = file.Id,
                    TotalFileSize = 0,
                    FileHash = fileVersion.FileHash ?? string.Empty,
                    Version = fileVersion.VersionNumber,
                    BytesRead = 0,
                    Offset = request.Offset,
                    LastModifiedAt = fileVersion.CreatedAt
                };
            }

            // 9. Ограничиваем длину чтения размером файла
            if (request.Offset + lengthToRead > fileVersion.FileSize)
            {
                // A length that runs past the end is cut to what remains. For example, size 100,
                // offset 90 and length 50 give lengthToRead 10.
                lengthToRead = fileVersion.FileSize - request.Offset;
            }

            // 10. Читаем данные из хранилища
            var storagePath = fileVersion.NasPath ?? request.VirtualPath;
            // Ends up holding either the ranged bytes or the full content, trimmed to the
            // requested slice.
            byte[] fileData;

            // 10.1 Если есть смещение или явно указана длина, а файл больше 10 МБ - читаем диапазон (Range request)
            if ((request.Offset > 0 || request.Length.HasValue) && fileVersion.FileSize > 10 * 1024 * 1024) // > 10MB
            {
                // Ranged fetch runs only for versions over 10,485,760 bytes when an offset or
                // length was given. Smaller files are fetched whole and trimmed in memory, and a
                // request with neither offset nor length always takes the full path.
                _logger.LogDebug("📦 Частичное чтение большого файла: {Path}, offset={Offset}, length={Length}, fileSize={FileSize}",
                    storagePath, request.Offset, lengthToRead, fileVersion.FileSize);

                // The clamped length is cast to int for the adapter call, and the ranged result is
                // returned as is, without trimming or caching.
                fileData = await _storageAdapter.RetrieveFileRangeAsync(
                    storagePath,
                    request.Offset,
                    (int)lengthToRead,
                    cancellationToken);
            }
            else
            {
                // Читаем файл целиком
                fileData = await _storageAdapter.RetrieveFileAsync(storagePath, cancellationToken);

                // 11. Сохраняем полные данные в L3 кеш ПЕРЕД обрезкой по offset/length
                // Кешируем только непустые данные, прочитанные с начала файла
                if (request.Offset == 0 && fileData.Length != 0)
                {
                    try
                    {
                        // One cache entry per version number, holding the untrimmed content, so a
                        // later read of any slice of this version can use it.
                        var cacheKey = $"file:id:{file.Id}:v{fileVersion.VersionNumber}";
                        await _l3CacheService.SetFileAsync(cacheKey, fileData, file.Id, cancellationToken);

                        _logger.LogDebug("L3 Cache: Файл версии сохранён в кеш: {CacheKey}, размер: {Size} байт",
                            cacheKey, fileData.Length);

                        // Дополнительно сохраняем как latest ТОЛЬКО если это последняя версия
                        var latestVersion = file.Versions?.OrderByDescending(v => v.VersionNumber).FirstOrDefault();
                        // Latest is the highest VersionNumber in the file's loaded Versions. If
                        // Versions is null, the comparison is false and the latest key is not
                        // written.
                        if (latestVersion?.Id == fileVersion.Id)
                        {
                            var latestCacheKey = $"file:id:{file.Id}:latest";
                            await _l3CacheService.SetFileAsync(latestCacheKey, fileData, file.Id, cancellationToken);
                            _logger.LogDebug("L3 Cache: Файл также сохранён как latest: {CacheKey}", latestCacheKey);
                        }
                    }
                    catch (Exception cacheEx)
                    {
                        // Ошибка кеширования не должна влиять на возврат данных
                        _logger.LogWarning(cacheEx, "Ошибка при сохранении файла в L3 кеш, продолжаем без кеширования");
                    }
                }

                // 12. Обрезаем данные согласно запрошенному смещению и длине
                // Это делается ПОСЛЕ сохранения полных данных в кеш
                if (request.Offset > 0 || lengthToRead < fileData.Length)
                {
                    // Start and count are clamped against the bytes actually returned, not
                    // FileSize. For example, 1000 bytes with offset 0 and length 8 copy bytes 0–7,
                    // and offset 995 with length 10 copies 5 bytes.
                    var start = (int)Math.Min(request.Offset, fileData.Length);
                    var count = (int)Math.Min(lengthToRead, fileData.Length - start);

                    // Count is zero when the offset sits at or past the end of the fetched data,
                    // and an empty array is returned then.
                    if (count > 0)
                    {
                        var trimmedData = new byte[count];
                        Array.Copy(fileData, start, trimmedData, 0, count);
                        fileData = trimmedData; // ✅ Data = обрезанные байты (например 8 байт для Preview-2007)
                    }
                    else
                    {
                        fileData = Array.Empty<byte>();
                    }
                }
            }

            // 13. Проверяем целостность данных (если запрошено)
            string? dataHash = null;
            // The hash covers only the returned slice, while FileHash below is the stored hash of
            // the version, so the two match only for a full read.
            if (request.ValidateHash)
            {
                dataHash = ComputeHash(fileData);
                _logger.LogDebug("Хеш прочитанных данных: {Hash}", dataHash);
            }

            // 14. Собираем метаданные если запрошено
            FileMetadata? metadata = null;
            if (request.IncludeMetadata)
            {
                // All versions are loaded only to count them for VersionCount.
                var versionCount = await _fileVersionRepository.GetByFileIdAsync(file.Id, cancellationToken);
                // Используем versionCount.Count для получения количества (GetByFileIdAsync возвращает List<FileVersion>)
                var count = versionCount.Count;

                FileLockInfo? lockInfo = null;
                // Lock details are filled only when the file entity carries a lock. A missing user
                // or machine name falls back to placeholder text.
                if (file.Lock != null)
                {
                    lockInfo = new FileLockInfo
                    {
                        LockId = file.Lock.Id,
                        UserId = file.Lock.UserId,
                        UserName = file.Lock.User?.FullName ?? "Неизвестный",
                        LockedAt = file.Lock.LockedAt,
                        MachineName = file.Lock.MachineName ?? "Неизвестно"
                    };
                }

                metadata = new FileMetadata
                {
                    Name = file.Name,
                    Path = file.Path,
                    ProjectId = file.ProjectId,
                    CreatedAt = file.CreatedAt,
                    CreatedBy = file.CreatedBy?.FullName ?? "Неизвестный",
                    Lock = lockInfo,
                    VersionCount = count
                };
            }

            // BytesRead in the log and the result is the length after trimming, not the clamped
            // request length.
            _logger.LogInformation("Файл успешно прочитан: ID={FileId}, версия={Version}, прочитано={BytesRead} байт",
                file.Id, fileVersion.VersionNumber, fileData.Length);

            // Метрики VFS и загрузок.
            _metricsService.IncrementVfsOperation("Read");
            // Bytes are recorded as the number actually returned, so a ranged or trimmed read
            // counts only its slice.
            _metricsService.RecordVfsBytes("Read", fileData.Length);
            _metricsService.IncrementFileDownload(fileData.Length);

            // 15. Формируем результат
            return new ReadFileQueryResult
            {
                FileId = file.Id,
                Data = fileData,
                TotalFileSize = fileVersion.FileSize,
                Offset = request.Offset,
                BytesRead = fileData.Length,
                Version = fileVersion.VersionNumber,
                DataHash = dataHash,
                FileHash = fileVersion.FileHash ?? string.Empty,
                MimeType = "application/octet-stream", // По умолчанию
                LastModifiedAt = fileVersion.CreatedAt,
                Metadata = metadata,
                Message = $"Успешно прочитано {fileData.Length} байт из файла {request.VirtualPath} (версия {fileVersion.VersionNumber})"
            };
        }
        catch (Exception ex) when (ex is not ArgumentException && ex is not UnauthorizedAccessException && ex is not FileNotFoundException)
        {
            // Failures from storage, repositories or the cache key path that were not caught
            // earlier are logged here and wrapped with the path in the message, keeping the
            // original as InnerException.
            _logger.LogError(ex, "Неожиданная ошибка при чтении файла: {Path}", request.VirtualPath);
            throw new InvalidOperationException($"Ошибка при чтении файла {request.VirtualPath}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Вычисление хеша данных
    /// </summary>
    private static string ComputeHash(byte[] data)
    {
        // Produces 64 lowercase hex characters, the SHA-256 of exactly the bytes passed in.
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(data);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
