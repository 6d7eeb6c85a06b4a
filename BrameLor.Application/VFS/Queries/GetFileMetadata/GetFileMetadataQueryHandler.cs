/*
 * Answers a MediatR query for the metadata of one virtual path, which may name a stored file or a
 * virtual folder. Handle rejects unauthenticated callers, Windows system paths and Office-style
 * temporary names before touching any repository. It then normalizes the path and looks it up
 * among files, falling back to virtual folders. A folder yields a fixed directory-shaped result
 * after a read check. A file yields a result built from optional lock, version and permission
 * details plus usage statistics, extended metadata and a MIME type, which is then written to the
 * L3 cache under an ID key and a path key. The async helpers are awaited one at a time, and many
 * of them log and fall back to empty or zero values rather than failing the request.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Queries.GetFileMetadata;

/// <summary>
/// Each Handle call works only on its own request and locals; the one piece of state shared between
/// instances is the static logger below.
/// </summary>
public class GetFileMetadataQueryHandler : IRequestHandler<GetFileMetadataQuery, GetFileMetadataQueryResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IVirtualFolderRepository _virtualFolderRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFileLockRepository _fileLockRepository;
    /// <summary>
    /// Used for the read check in Handle and, in the permission helpers, for the user's role IDs
    /// and the file's stored grants.
    /// </summary>
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetFileMetadataQueryHandler> _logger;
    /// <summary>
    /// Receives the finished file result; a failure while writing to it is logged and never changes
    /// the returned value or the outcome of the request.
    /// </summary>
    private readonly IL3CacheService _l3CacheService;
    /// <summary>
    /// Static copy of the logger so the static IsWindowsSystemFile can log. It stays null until the
    /// first handler is constructed, and every new instance overwrites it with its own logger.
    /// </summary>
    private static ILogger<GetFileMetadataQueryHandler>? _loggerStatic;

    public GetFileMetadataQueryHandler(
        IFileRepository fileRepository,
        IVirtualFolderRepository virtualFolderRepository,
        IFileVersionRepository fileVersionRepository,
        IFileLockRepository fileLockRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        ILogger<GetFileMetadataQueryHandler> logger,
        IL3CacheService l3CacheService)
    {
        _fileRepository = fileRepository;
        _virtualFolderRepository = virtualFolderRepository;
        _fileVersionRepository = fileVersionRepository;
        _fileLockRepository = fileLockRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _logger = logger;
        _l3CacheService = l3CacheService;
        // Set on every construction; the static path check tolerates the null case through its
        // null-conditional logging calls.
        _loggerStatic = logger;
    }

    /// <summary>
    /// Returns a folder or file result or throws: UnauthorizedAccessException for a missing user or
    /// a denied read, FileNotFoundException for system, temporary or unknown paths. The outer catch
    /// logs every exception at error level, including these expected cases, and rethrows it with
    /// the original stack trace.
    /// </summary>
    public async Task<GetFileMetadataQueryResult> Handle(GetFileMetadataQuery request, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Обработка запроса метаданных файла: путь={Path}", request.Path);

            // Проверяем аутентификацию
            var userId = _currentUserService.UserId;
            // A missing user ID stops the request before any path check or storage access.
            if (!userId.HasValue)
            {
                throw new UnauthorizedAccessException("Пользователь не аутентифицирован");
            }

            // Проверка на системные файлы Windows ДО поиска в базе данных
            // 1. Windows Alternative Data Streams (ADS): file.txt:Zone.Identifier
            // 2. Windows Multilingual User Interface: *.mun файлы
            // 3. Windows SystemResources файлы
            if (IsWindowsSystemFile(request.Path))
            {
                _logger.LogDebug("🖥️ Запрос системного файла Windows: {Path} - игнорируем", request.Path);
                // Reported as not found, so the caller sees the same outcome as for a path that
                // does not exist.
                throw new FileNotFoundException($"Системный файл Windows не поддерживается: {request.Path}");
            }

            // ✅ ЗАЩИТА: Отклоняем запросы временных файлов Office ДО любых обращений к хранилищу.
            //
            // ПОЛИТИКА: Временные файлы Office (~RF*.TMP, ~WRL*.tmp, ~$*) — это артефакты ОС
            // пользователя, которые не должны храниться или реплицироваться на сервере.
            {
                // The name is taken from the raw request path, before backslashes are replaced
                // further down.
                var rawFileName = System.IO.Path.GetFileName(request.Path);
                var rawExt = System.IO.Path.GetExtension(rawFileName);
                // The last clause matches only an eight-character name with no extension, made of
                // hex digits and containing at least one letter A–F. For example, "1A2B3C4D"
                // matches, "12345678" fails the lookahead, and "1A2B3C4D.bak" has an extension and
                // skips the clause. Any name ending in ".tmp", whatever its case, is caught by the
                // EndsWith test alone.
                bool isTempOfficeFile =
                    rawFileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) ||   // ~RF16e5c.TMP
                    rawFileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) ||  // ~WRL0001.tmp
                    rawFileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase) ||     // ~$Document.docx
                    rawFileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||     // document.tmp
                    rawFileName.EndsWith(".TMP", StringComparison.Ordinal) ||               // FILE.TMP
                    rawFileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||// desktop.ini
                    (string.IsNullOrEmpty(rawExt) &&
                     rawFileName.Length == 8 &&
                     System.Text.RegularExpressions.Regex.IsMatch(rawFileName, @"^(?=.*[A-Fa-f])[0-9A-Fa-f]{8}$")); // шестнадцатеричное имя без расширения

                if (isTempOfficeFile)
                {
                    _logger.LogDebug(
                        "GetFileMetadata: Временный файл Office: {FileName}. Возвращаем 404 — временные файлы не хранятся на сервере.",
                        rawFileName);
                    // Temporary names end here as FileNotFoundException, so they are never looked
                    // up, permission-checked or cached.
                    throw new FileNotFoundException($"Временный файл Office не найден на сервере: {rawFileName}");
                }
            }

            // Нормализация пути для поиска в базе данных
            string normalizedPath = request.Path.Replace('\\', '/');
            // For example, "Docs\Plan.dwg" becomes "/Docs/Plan.dwg". A path that already starts
            // with "/" only has its backslashes replaced; there is no case change or trimming.
            if (!normalizedPath.StartsWith("/"))
            {
                normalizedPath = $"/{normalizedPath}";
            }

            // Проверяем и папки, и файлы
            // Папки хранятся в virtual_folders, файлы хранятся в files
            var file = await _fileRepository.GetByPathAsync(normalizedPath, cancellationToken);

            // Если файл не найден, проверяем virtual_folders (для папок)
            if (file == null)
            {
                _logger.LogDebug("📁 GetFileMetadata: Файл не найден в files, проверяем virtual_folders для пути: {Path}", request.Path);
                // Reached only when no file matches the path, so if a file and a folder share a
                // path, the file wins.
                var folder = await _virtualFolderRepository.GetByPathAsync(normalizedPath, cancellationToken);
                if (folder != null)
                {
                    // The folder result is built from the folder alone: size 0, Directory
                    // attributes, LastModifiedAt equal to CreatedAt, no lock, versions or
                    // permissions, and zeroed usage statistics. It returns early, so folders never
                    // reach the cache step below.
                    _logger.LogInformation("✅ GetFileMetadata: Найдена папка в virtual_folders: {FolderId}, Path={Path}",
                        folder.Id, folder.Path);

                    // Проверяем права доступа на папку
                    var folderPermission = await _filePermissionService.CheckPermissionAsync(
                        userId.Value, folder.Id, FilePermissionType.Read, cancellationToken);

                    // Folders go through the same permission service and Read check as files,
                    // keyed by the folder ID.
                    if (!folderPermission.IsAllowed)
                    {
                        throw new UnauthorizedAccessException("Недостаточно прав для доступа к папке");
                    }

                // Возвращаем информацию о папке в формате GetFileMetadataQueryResult
                return new GetFileMetadataQueryResult
                {
                    Id = folder.Id,
                    Name = folder.Name,
                    Path = folder.Path,
                    Size = 0, // Папки не имеют размера
                    Hash = null,
                    CreatedAt = folder.CreatedAt,
                    LastModifiedAt = folder.CreatedAt,
                    CreatedBy = folder.CreatedBy?.FullName,
                    ProjectId = folder.ProjectId,
                    ProjectName = null,
                    Attributes = FileAttributes.Directory,
                    IsDirectory = true,
                    Lock = null,
                    Versions = new List<FileVersionInfo>(),
                    Permissions = null,
                    UsageStats = new FileUsageStats
                    {
                        TotalDownloads = 0,
                        UniqueUsers = 0,
                        LastDownloaded = null,
                        LastDownloadedBy = null,
                        TotalVersions = 0,
                        TotalSizeAllVersions = 0,
                        AverageVersionSize = 0,
                        AverageTimeBetweenVersions = TimeSpan.Zero,
                        LockCount = 0,
                        TotalLockedTime = TimeSpan.Zero
                    },
                    MimeType = "inode/directory", // MIME type для папок
                    ExtendedMetadata = new Dictionary<string, object>
                    {
                        ["IsDirectory"] = true,
                        ["ItemType"] = "Folder"
                    }
                };
                }
                else
                {
                    _logger.LogWarning("❌ GetFileMetadata: Ни файл, ни папка не найдены для пути: {Path}", request.Path);
                    throw new FileNotFoundException($"Файл или папка не найдены по пути: {request.Path}");
                }
            }

            // Проверяем права доступа на файл
            var permissionResult = await _filePermissionService.CheckPermissionAsync(
                userId.Value, file.Id, FilePermissionType.Read, cancellationToken);

            // This read check goes through the permission service, while the detailed flags
            // returned with IncludePermissions are computed separately from the file entity.
            if (!permissionResult.IsAllowed)
            {
                throw new UnauthorizedAccessException("Недостаточно прав для доступа к файлу");
            }

            // Собираем информацию о файле: one after another, as all of it is read through the
            // request's one DbContext, which runs a single operation at a time
            FileLockInfo? lockInfo = null;
            // These defaults hold when the matching Include flag is false: no lock, an empty
            // version list and null permissions. Usage statistics are gathered for every file
            // regardless of the flags.
            var versions = new List<FileVersionInfo>();
            FilePermissionInfo? permissions = null;
            FileUsageStats? usageStats = null;

            if (request.IncludeLockInfo)
            {
                lockInfo = await GetLockInfoAsync(file.Id, cancellationToken);
            }

            if (request.IncludeVersions)
            {
                // MaxVersions caps only this list; the usage statistics below count every version
                // of the file.
                versions = await GetVersionsAsync(file.Id, request.MaxVersions, cancellationToken);
            }

            if (request.IncludePermissions)
            {
                // The permission helper never returns null itself, so Permissions is null only
                // when it was not requested.
                permissions = await GetPermissionsAsync(file.Id, userId.Value, cancellationToken);
            }

            // The version list is read again inside this call even if IncludeVersions already
            // loaded it.
            usageStats = await GetUsageStatsAsync(file.Id, cancellationToken);

            // Получаем последнюю версию
            var lastVersion = file.Versions?.OrderByDescending(v => v.VersionNumber).FirstOrDefault();

            // Определяем атрибуты файла
            var attributes = FileAttributes.Normal;

            // ReadOnly is added only when a lock was requested and found, is not expired, and
            // belongs to another user. For example, user 5 sees ReadOnly for an active lock held
            // by user 7 but not for a lock of their own. Without IncludeLockInfo the attributes
            // stay Normal even for a locked file.
            if (lockInfo != null && !lockInfo.IsExpired && lockInfo.UserId != userId.Value)
            {
                attributes |= FileAttributes.ReadOnly;
            }

            // Формируем результат
            var result = new GetFileMetadataQueryResult
            {
                Id = file.Id,
                Name = file.Name,
                Path = file.Path,
                Size = lastVersion?.FileSize ?? 0,
                Hash = lastVersion?.FileHash,
                CreatedAt = file.CreatedAt,
                LastModifiedAt = lastVersion?.CreatedAt ?? file.CreatedAt,
                CreatedBy = file.CreatedBy?.FullName,
                ProjectId = file.ProjectId,
                ProjectName = file.Project?.Name,
                Attributes = attributes,
                IsDirectory = false,
                Lock = lockInfo,
                Versions = versions,
                Permissions = permissions,
                UsageStats = usageStats,
                MimeType = GetMimeType(file.Name),
                ExtendedMetadata = await GetExtendedMetadataAsync(file, cancellationToken)
            };

            // Size, Hash and LastModifiedAt above come from the highest-numbered entry in
            // file.Versions. When that collection is null or empty they fall back to 0, null and
            // the file's CreatedAt.
            _logger.LogDebug("Метаданные файла {FileId} успешно получены, версий: {VersionCount}", 
                file.Id, versions.Count);

            // ✅ ЛОГИРОВАНИЕ: блокировка в метаданных (для проверки клиентами)
            if (result.Lock != null)
                _logger.LogInformation("GetFileMetadata: в payload есть активная блокировка fileId={FileId}, path={Path}, lockUserId={LockUserId}, lockedAt={LockedAt:O}", result.Id, result.Path, result.Lock.UserId, result.Lock.LockedAt);
            else
                _logger.LogDebug("GetFileMetadata: в payload нет блокировки (lock=null) fileId={FileId}, path={Path}", result.Id, result.Path);

            // Сохраняем в L3 кеш
            try
            {
                // Кеш по ID
                var idCacheKey = $"metadata:id:{file.Id}";
                // Both cache entries store the same result object and pass the file ID as the
                // third argument.
                await _l3CacheService.SetObjectAsync(idCacheKey, result, file.Id, cancellationToken);
                _logger.LogDebug("L3 Cache: Метаданные сохранены по ID: {CacheKey}", idCacheKey);

                // Кеш по пути
                var pathCacheKey = $"metadata:path:{file.Path.Replace('\\', '/').TrimStart('/').ToLowerInvariant()}";
                // Built from the stored file path, not the request path. For example,
                // "/Docs\Plan.DWG" gives "metadata:path:docs/plan.dwg": separators are unified,
                // leading slashes dropped and the text lower-cased invariantly.
                await _l3CacheService.SetObjectAsync(pathCacheKey, result, file.Id, cancellationToken);
                _logger.LogDebug("L3 Cache: Метаданные сохранены по пути: {CacheKey}", pathCacheKey);
            }
            catch (Exception ex)
            {
                // Both writes share one try, so if the ID write fails the path write is skipped as
                // well; either way the result is still returned.
                _logger.LogWarning(ex, "Ошибка при сохранении метаданных в L3 кеш, продолжаем без кеширования");
                // Не прерываем выполнение - это всего лишь кеширование
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении метаданных файла: путь={Path}", request.Path);
            throw;
        }
    }

    /// <summary>
    /// Maps the repository's active lock, if there is one, to the result shape. Expiry is evaluated
    /// now through the entity's IsExpired, so a returned lock can still carry IsExpired true. A
    /// missing user name becomes a fixed fallback text, and Comment and ExpiresAt are always null.
    /// </summary>
    private async Task<FileLockInfo?> GetLockInfoAsync(Guid fileId, CancellationToken cancellationToken)
    {
        var activeLock = await _fileLockRepository.GetActiveByFileIdAsync(fileId, cancellationToken);
        if (activeLock == null)
        {
            return null;
        }

        var isExpired = activeLock.IsExpired();
        
        return new FileLockInfo
        {
            UserId = activeLock.UserId,
            UserName = activeLock.User?.FullName ?? "Неизвестный",
            LockedAt = activeLock.LockedAt,
            MachineName = activeLock.MachineName,
            LastHeartbeat = activeLock.LastHeartbeatAt,
            Comment = null, // В FileLock нет поля Comment
            IsExpired = isExpired,
            ExpiresAt = null // В FileLock нет поля ExpiresAt
        };
    }

    /// <summary>
    /// Sorts newest first by VersionNumber and keeps at most maxVersions; a value of 0 or less
    /// gives an empty list, as Enumerable.Take does. DeltaSize is always 0. StorageLocation is the
    /// first location in collection order. IsAvailable is true when any location is available and
    /// false when Locations is null or empty.
    /// </summary>
    private async Task<List<FileVersionInfo>> GetVersionsAsync(Guid fileId, int maxVersions, CancellationToken cancellationToken)
    {
        var allVersions = await _fileVersionRepository.GetVersionsAsync(fileId, cancellationToken);
        
        return allVersions
            .OrderByDescending(v => v.VersionNumber)
            .Take(maxVersions)
            .Select(v => new FileVersionInfo
            {
                Id = v.Id,
                VersionNumber = v.VersionNumber,
                Size = v.FileSize,
                Hash = v.FileHash,
                CreatedAt = v.CreatedAt,
                CreatedBy = v.CreatedBy?.FullName,
                ChangeDescription = v.ChangeDescription,
                IsMajorVersion = v.IsMajorVersion,
                DeltaSize = 0,
                StorageLocation = v.Locations?.FirstOrDefault()?.StoragePath,
                IsAvailable = v.Locations?.Any(l => l.IsAvailable) ?? false
            })
            .ToList();
    }

    /// <summary>
    /// Reloads the file by ID and asks the entity's own CheckPermission about Read, Write, Delete
    /// and Admin, using the user's role IDs, then derives the remaining flags. A missing file or
    /// any exception yields an all-false object with an empty explicit list, never null.
    /// </summary>
    private async Task<FilePermissionInfo?> GetPermissionsAsync(Guid fileId, long userId, CancellationToken cancellationToken)
    {
        try
        {
            var userRoleIds = await _filePermissionService.GetUserRolesAsync(userId, cancellationToken);
            var file = await _fileRepository.GetByIdAsync(fileId, cancellationToken);
            
            if (file == null)
            {
                _logger.LogWarning("Файл {FileId} не найден при получении разрешений", fileId);
                return new FilePermissionInfo
                {
                    CanRead = false,
                    CanWrite = false,
                    CanDelete = false,
                    IsOwner = false,
                    CanManagePermissions = false,
                    CanLock = false,
                    CanUnlock = false,
                    CanViewVersions = false,
                    ExplicitPermissions = new List<ExplicitPermission>()
                };
            }

            var canRead = file.CheckPermission(userId, userRoleIds, FilePermissionType.Read).IsAllowed;
            var canWrite = file.CheckPermission(userId, userRoleIds, FilePermissionType.Write).IsAllowed;
            var canDelete = file.CheckPermission(userId, userRoleIds, FilePermissionType.Delete).IsAllowed;
            var canManage = file.CheckPermission(userId, userRoleIds, FilePermissionType.Admin).IsAllowed;

            // IsOwner and CanManagePermissions both follow Admin; locking needs Write, unlocking
            // needs Write or Admin, and viewing versions needs Read. For example, a user with Read
            // and Admin but not Write gets CanLock false and CanUnlock true.
            var permissions = new FilePermissionInfo
            {
                CanRead = canRead,
                CanWrite = canWrite,
                CanDelete = canDelete,
                IsOwner = canManage, // Admin = владелец
                CanManagePermissions = canManage,
                CanLock = canWrite,
                CanUnlock = canWrite || canManage,
                CanViewVersions = canRead
            };

            // Получаем явные разрешения
            var explicitPermissions = await GetExplicitPermissionsAsync(fileId, cancellationToken);
            // The explicit grants are loaded last; a failure there only empties this list and
            // leaves the computed flags in place.
            permissions.ExplicitPermissions = explicitPermissions;

            return permissions;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении разрешений для файла {FileId}", fileId);
            return new FilePermissionInfo
            {
                CanRead = false,
                CanWrite = false,
                CanDelete = false,
                IsOwner = false,
                CanManagePermissions = false,
                CanLock = false,
                CanUnlock = false,
                CanViewVersions = false,
                ExplicitPermissions = new List<ExplicitPermission>()
            };
        }
    }

    /// <summary>
    /// Turns each stored grant into a display entry. A grant with a UserId is labelled User,
    /// otherwise Role. Missing names fall back to text built from the user or role ID, and a
    /// missing granter falls back to a fixed system label. Any failure gives an empty list.
    /// </summary>
    private async Task<List<ExplicitPermission>> GetExplicitPermissionsAsync(Guid fileId, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Получение явных разрешений для файла {FileId}", fileId);

            // Получаем явные разрешения через сервис разрешений
            var permissions = await _filePermissionService.GetFilePermissionsAsync(fileId, cancellationToken);
            
            var explicitPermissions = new List<ExplicitPermission>();
            
            foreach (var permission in permissions)
            {
                var subjectType = permission.UserId.HasValue ? "User" : "Role";
                var subjectName = permission.UserId.HasValue
                    ? permission.User?.FullName ?? $"Пользователь {permission.UserId}"
                    : permission.Role?.Name ?? $"Роль {permission.RoleId}";
                
                var grantedBy = permission.GrantedBy?.FullName ?? "Система";

                explicitPermissions.Add(new ExplicitPermission
                {
                    SubjectType = subjectType,
                    SubjectName = subjectName,
                    PermissionType = permission.PermissionType,
                    GrantedAt = permission.GrantedAt,
                    GrantedBy = grantedBy
                });
            }

            _logger.LogDebug("Получено {Count} явных разрешений для файла {FileId}", explicitPermissions.Count, fileId);
            return explicitPermissions;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении явных разрешений для файла {FileId}", fileId);
            return new List<ExplicitPermission>();
        }
    }

    /// <summary>
    /// Always returns statistics. Version count, total size, average size and the average gap come
    /// from the full version list. Lock figures cover only the current lock, and download figures
    /// come from GetFileDownloadStatisticsAsync. For example, sizes 100, 200 and 300 give a total
    /// of 600 and an average of 200.0.
    /// </summary>
    private async Task<FileUsageStats?> GetUsageStatsAsync(Guid fileId, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Получение статистики использования для файла {FileId}", fileId);

            // Получаем версии файла для подсчета общего размера всех версий
            var versions = await _fileVersionRepository.GetVersionsAsync(fileId, cancellationToken);
            
            // Подсчитываем метрики
            var totalSizeAllVersions = versions.Sum(v => v.FileSize);
            // The count guard prevents dividing by zero for a file with no versions. The cast
            // keeps the fraction, so sizes 1 and 2 average 1.5.
            var averageVersionSize = versions.Count > 0 ? (double)totalSizeAllVersions / versions.Count : 0;

            // Получаем статистику блокировок
            var lockStats = await GetFileLockStatisticsAsync(fileId, cancellationToken);
            
            // Получаем статистику скачиваний
            var downloadStats = await GetFileDownloadStatisticsAsync(fileId, cancellationToken);

            return new FileUsageStats
            {
                TotalDownloads = downloadStats.TotalDownloads,
                UniqueUsers = downloadStats.UniqueUsers,
                LastDownloaded = downloadStats.LastDownloaded,
                LastDownloadedBy = downloadStats.LastDownloadedBy,
                TotalVersions = versions.Count,
                TotalSizeAllVersions = totalSizeAllVersions,
                AverageVersionSize = averageVersionSize,
                AverageTimeBetweenVersions = CalculateAverageTimeBetweenVersions(versions),
                LockCount = lockStats.TotalLocks,
                TotalLockedTime = lockStats.TotalLockedTime
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении статистики использования для файла {FileId}", fileId);
            
            // Возвращаем пустую статистику вместо null
            var versions = await _fileVersionRepository.GetVersionsAsync(fileId, cancellationToken);
            var totalSizeAllVersions = versions.Sum(v => v.FileSize);
            var averageVersionSize = versions.Count > 0 ? (double)totalSizeAllVersions / versions.Count : 0;

            return new FileUsageStats
            {
                TotalDownloads = 0,
                UniqueUsers = 0,
                LastDownloaded = null,
                LastDownloadedBy = null,
                TotalVersions = versions.Count,
                TotalSizeAllVersions = totalSizeAllVersions,
                AverageVersionSize = averageVersionSize,
                AverageTimeBetweenVersions = CalculateAverageTimeBetweenVersions(versions),
                LockCount = 0,
                TotalLockedTime = TimeSpan.Zero
            };
        }
    }

    /// <summary>
    /// Counts only whether an active lock exists right now: 1 plus the time elapsed since LockedAt
    /// against DateTime.UtcNow, otherwise 0 and zero; earlier locks are not counted. For example, a
    /// lock taken 90 minutes ago gives (1, 01:30:00).
    /// </summary>
    private async Task<(int TotalLocks, TimeSpan TotalLockedTime)> GetFileLockStatisticsAsync(Guid fileId, CancellationToken cancellationToken)
    {
        try
        {
            // Если файл заблокирован сейчас
            var currentLock = await _fileLockRepository.GetActiveByFileIdAsync(fileId, cancellationToken);
            
            if (currentLock != null)
            {
                // Вычисляем длительность текущей блокировки
                var duration = DateTime.UtcNow - currentLock.LockedAt;
                return (1, duration);
            }

            return (0, TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при получении статистики блокировок для файла {FileId}", fileId);
            return (0, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Every call yields (0, 0, null, null), so the download fields of FileUsageStats are always
    /// zero or null for every file.
    /// </summary>
    private async Task<(int TotalDownloads, int UniqueUsers, DateTime? LastDownloaded, string? LastDownloadedBy)> 
        GetFileDownloadStatisticsAsync(Guid fileId, CancellationToken cancellationToken)
    {
        try
        {
            // Пока нет таблицы FileDownload, возвращаем заглушки
            return (0, 0, null, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при получении статистики скачиваний для файла {FileId}", fileId);
            return (0, 0, null, null);
        }
    }

    /// <summary>
    /// Averages the gaps between consecutive creation times after sorting by CreatedAt, not by
    /// VersionNumber. For example, versions created at 10:00, 11:00 and 14:00 give gaps of 1 h and
    /// 3 h and an average of 2 h. Fewer than two versions give zero.
    /// </summary>
    private TimeSpan CalculateAverageTimeBetweenVersions(List<FileVersion> versions)
    {
        if (versions.Count < 2)
        {
            return TimeSpan.Zero;
        }

        var orderedVersions = versions.OrderBy(v => v.CreatedAt).ToList();
        var timeDifferences = new List<TimeSpan>();

        for (int i = 1; i < orderedVersions.Count; i++)
        {
            timeDifferences.Add(orderedVersions[i].CreatedAt - orderedVersions[i - 1].CreatedAt);
        }

        // Integer division of the tick sum drops any remainder smaller than one tick.
        var averageTicks = timeDifferences.Sum(t => t.Ticks) / timeDifferences.Count;
        return new TimeSpan(averageTicks);
    }

    /// <summary>
    /// Every file gets Extension and FileNameWithoutExtension. Files ending in .dwg or .dxf add CAD
    /// keys, and .pdf adds document keys. Parsed entries are copied in after the type flags, so the
    /// parsed value wins on a shared key. Because the two general keys are always set, null comes
    /// back only from the catch.
    /// </summary>
    private async Task<Dictionary<string, object>?> GetExtendedMetadataAsync(
        BrameLor.Domain.Entities.File file, 
        CancellationToken cancellationToken)
    {
        try
        {
            // Lower-casing lets "Plan.DWG" match ".dwg". A name without an extension gives an
            // empty string and only the general keys.
            var fileExtension = Path.GetExtension(file.Name).ToLowerInvariant();
            var metadata = new Dictionary<string, object>();

            // Общие метаданные для всех файлов
            metadata["Extension"] = fileExtension;
            metadata["FileNameWithoutExtension"] = Path.GetFileNameWithoutExtension(file.Name);

            // Специфичные метаданные для разных типов файлов
            if (fileExtension == ".dwg" || fileExtension == ".dxf")
            {
                metadata["FileType"] = "CAD Drawing";
                metadata["SupportsDeltaSync"] = true; // Поддерживает оптимизированную синхронизацию изменений
                metadata["SupportsXREF"] = true; // Поддерживает внешние ссылки (XREF)
                
                var cadData = await ParseCADMetadataAsync(file, cancellationToken);
                foreach (var kvp in cadData)
                {
                    metadata[kvp.Key] = kvp.Value;
                }
            }
            else if (fileExtension == ".pdf")
            {
                metadata["FileType"] = "Document";
                metadata["SupportsDeltaSync"] = false;

                var pdfData = await ParsePDFMetadataAsync(file, cancellationToken);
                foreach (var kvp in pdfData)
                {
                    metadata[kvp.Key] = kvp.Value;
                }
            }

            return metadata.Count > 0 ? metadata : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при получении расширенных метаданных для файла {FileId}", file.Id);
            return null;
        }
    }

    /// <summary>
    /// Fills a fixed set of drawing keys whose values do not depend on the file; the file is used
    /// only for its ID in the log messages.
    /// </summary>
    private async Task<Dictionary<string, object>> ParseCADMetadataAsync(
        BrameLor.Domain.Entities.File file, 
        CancellationToken cancellationToken)
    {
        var cadMetadata = new Dictionary<string, object>();

        try
        {
            // Заглушки для демонстрации
            cadMetadata["CADVersion"] = "AutoCAD 2024";
            cadMetadata["DrawingUnits"] = "Millimeters";
            cadMetadata["PaperSpace"] = true;
            cadMetadata["ModelSpace"] = true;
            cadMetadata["Layers"] = new[] { "0", "Defpoints" };
            cadMetadata["Blocks"] = 0;
            cadMetadata["ExternalReferences"] = 0;
            cadMetadata["Dimensions"] = 0;
            cadMetadata["TextObjects"] = 0;
            cadMetadata["LineObjects"] = 0;
            cadMetadata["ArcObjects"] = 0;
            cadMetadata["CircleObjects"] = 0;
            cadMetadata["PolylineObjects"] = 0;
            cadMetadata["HatchObjects"] = 0;
            cadMetadata["ImageObjects"] = 0;
            cadMetadata["TableObjects"] = 0;
            cadMetadata["ViewportObjects"] = 0;
            cadMetadata["LayoutCount"] = 1;
            cadMetadata["CustomProperties"] = new Dictionary<string, string>();

            _logger.LogDebug("Парсинг CAD метаданных завершен для файла {FileId}", file.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при парсинге CAD метаданных для файла {FileId}", file.Id);
            // On failure an Error entry is added alongside whatever keys were already set, and the
            // dictionary is still returned to the caller.
            cadMetadata["Error"] = "Не удалось прочитать CAD метаданные";
        }

        return cadMetadata;
    }

    /// <summary>
    /// Fills a fixed set of document keys whose values do not depend on the file; the file is used
    /// only for its ID in the log messages.
    /// </summary>
    private async Task<Dictionary<string, object>> ParsePDFMetadataAsync(
        BrameLor.Domain.Entities.File file, 
        CancellationToken cancellationToken)
    {
        var pdfMetadata = new Dictionary<string, object>();

        try
        {
            // Заглушки для демонстрации
            pdfMetadata["PDFVersion"] = "1.7";
            pdfMetadata["PageCount"] = 1;
            pdfMetadata["IsEncrypted"] = false;
            pdfMetadata["IsSigned"] = false;
            pdfMetadata["Title"] = "";
            pdfMetadata["Author"] = "";
            pdfMetadata["Subject"] = "";
            pdfMetadata["Keywords"] = "";
            pdfMetadata["Creator"] = "";
            pdfMetadata["Producer"] = "";
            pdfMetadata["CreationDate"] = "";
            pdfMetadata["ModificationDate"] = "";
            pdfMetadata["FileSize"] = 0;
            pdfMetadata["Compressed"] = true;
            pdfMetadata["Linearized"] = false;
            pdfMetadata["HasBookmarks"] = false;
            pdfMetadata["HasAnnotations"] = false;
            pdfMetadata["HasForms"] = false;
            pdfMetadata["HasJavaScript"] = false;
            pdfMetadata["HasEmbeddedFiles"] = false;
            pdfMetadata["ColorSpace"] = "RGB";
            pdfMetadata["ImageCount"] = 0;
            pdfMetadata["FontCount"] = 0;
            pdfMetadata["TextLayer"] = true;
            pdfMetadata["SearchableText"] = true;

            _logger.LogDebug("Парсинг PDF метаданных завершен для файла {FileId}", file.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при парсинге PDF метаданных для файла {FileId}", file.Id);
            // As with the CAD keys, a failure adds an Error entry and the partly filled dictionary
            // is still returned.
            pdfMetadata["Error"] = "Не удалось прочитать PDF метаданные";
        }

        return pdfMetadata;
    }

    /// <summary>
    /// Определяет, является ли файл системным файлом Windows (ADS или MUI).
    /// </summary>
    private static bool IsWindowsSystemFile(string virtualPath)
    {
        // Null or empty paths are not treated as system files and continue to the later checks in
        // Handle.
        if (string.IsNullOrEmpty(virtualPath))
            return false;

        // 1. Проверка Windows Alternative Data Streams (ADS): file.txt:Zone.Identifier
        // Формат: "C:\folder\file.txt:ZoneIdentifier"
        if (virtualPath.Contains(':'))
        {
            // LastIndexOf finds the stream separator even after a drive letter.
            // "C:\a\file.txt:Zone.Identifier" has its last colon past index 1 and is flagged,
            // while "C:\a\file.txt" has its only colon at index 1 followed by a separator and
            // passes. A colon at index 0 satisfies neither branch and falls through.
            var colonIndex = virtualPath.LastIndexOf(':');
            var beforeColon = virtualPath.Substring(0, colonIndex);
            // Если это не просто диск "C:", то это ADS
            if (colonIndex == 1 && virtualPath.Length > 2 && char.IsLetter(virtualPath[0]) && 
                (virtualPath[2] == '\\' || virtualPath[2] == '/'))
            {
                // Это путь типа "C:\folder\file.txt" - обычный путь
            }
            else if (colonIndex > 0)
            {
                // Это ADS (Zone.Identifier и т.д.)
                _loggerStatic?.LogDebug("🚫 Обнаружен ADS (Alternative Data Stream): {Path} - игнорируем", virtualPath);
                return true;
            }
        }

        // 2. Проверка Windows MUI файлов (Multilingual User Interface)
        var normalized = virtualPath.Replace('\\', '/').ToLowerInvariant();
        
        // Проверка по расширению .mun
        if (normalized.EndsWith(".mun", StringComparison.OrdinalIgnoreCase))
        {
            // The test runs on the lower-cased path, so "Res/Shell.MUN" matches as well.
            _loggerStatic?.LogDebug("🚫 Обнаружен MUI файл Windows (.mun): {Path} - игнорируем", virtualPath);
            return true;
        }
        
        // Проверка путей к SystemResources (MUI файлы хранятся там)
        if (normalized.Contains("/systemresources/") || normalized.Contains("\\systemresources\\") ||
            normalized.EndsWith("/systemresources") || normalized.EndsWith("\\systemresources"))
        {
            // Matches a path containing a systemresources segment, such as
            // "/Windows/SystemResources/x.dll", or ending in one.
            _loggerStatic?.LogDebug("🚫 Обнаружен путь к SystemResources (MUI): {Path} - игнорируем", virtualPath);
            return true;
        }

        // 3. Дополнительная проверка: файлы, которые явно не должны быть в клиентском пространстве
        var systemFilePatterns = new[]
        {
            "/autorun.inf", "\\autorun.inf",
            "/desktop.ini", "\\desktop.ini", // Системный файл Windows
            "/thumbs.db", "\\thumbs.db", // Системный файл эскизов
            "/.ds_store", "\\.ds_store", // Системный файл macOS
            "/system volume information", "\\system volume information", // Системная папка Windows
            "/$recycle.bin", "\\$recycle.bin", // Корзина Windows
            "/recycler", "\\recycler" // Корзина (старые версии Windows)
        };
        
        // Compares against the whole normalized path, so only root-level entries match.
        // "/Thumbs.db" becomes "/thumbs.db" and is caught, while "/photos/thumbs.db" is not.
        if (systemFilePatterns.Contains(normalized))
        {
            return true;
        }
        
        // Сравнение без ведущих разделителей
        var pathWithoutSlash = normalized.TrimStart('/', '\\');
        // Leading separators are stripped on both sides, so "thumbs.db" or "//thumbs.db" also
        // matches the "/thumbs.db" entry.
        if (systemFilePatterns.Any(pattern => 
            pattern.TrimStart('/', '\\') == pathWithoutSlash))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps the lower-cased last extension to a MIME type. Unknown or missing extensions give
    /// application/octet-stream; for example, "archive.tar.gz" yields ".gz" and falls to the
    /// default.
    /// </summary>
    private string GetMimeType(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        
        return extension switch
        {
            ".dwg" => "application/vnd.autodesk.dwg",
            ".dxf" => "application/vnd.autodesk.dxf",
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".txt" => "text/plain",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".tiff" => "image/tiff",
            ".zip" => "application/zip",
            ".rar" => "application/vnd.rar",
            ".7z" => "application/x-7z-compressed",
            _ => "application/octet-stream"
        };
    }
}
