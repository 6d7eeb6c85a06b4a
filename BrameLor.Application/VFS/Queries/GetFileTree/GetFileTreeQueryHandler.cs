using System.IO;
using FileVersion = BrameLor.Domain.Entities.FileVersion;
using FileLock = BrameLor.Domain.Entities.FileLock;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.Extensions.Logging;
using SortDirection = BrameLor.Application.VFS.Queries.GetFileTree.SortDirection;
using VirtualFolderResult = BrameLor.Application.VFS.Queries.GetFileTree.VirtualFolderResult;

namespace BrameLor.Application.VFS.Queries.GetFileTree;

/// <summary>
/// Файл в результате запроса дерева файлов
/// </summary>
public class VirtualFileResult
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime LastModifiedAt { get; init; }
    public string? CreatedBy { get; init; }
    public bool IsLocked { get; init; }
    public string? LockedBy { get; init; }
    public int CurrentVersion { get; init; }
    public string? FileHash { get; init; }
    public string? MimeType { get; init; }
}

/// <summary>
/// Обработчик запроса получения файлового дерева
/// </summary>
public class GetFileTreeQueryHandler : IRequestHandler<GetFileTreeQuery, GetFileTreeQueryResult>
{
    private readonly IVirtualFolderRepository _virtualFolderRepository;
    private readonly IFileRepository _fileRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetFileTreeQueryHandler> _logger;
    private readonly IL3CacheService _l3CacheService;

    public GetFileTreeQueryHandler(
        IVirtualFolderRepository virtualFolderRepository,
        IFileRepository fileRepository,
        IFilePermissionService filePermissionService,
        IProjectAuthorizationService projectAuthorizationService,
        ICurrentUserService currentUserService,
        ILogger<GetFileTreeQueryHandler> logger,
        IL3CacheService l3CacheService)
    {
        _virtualFolderRepository = virtualFolderRepository;
        _fileRepository = fileRepository;
        _filePermissionService = filePermissionService;
        _projectAuthorizationService = projectAuthorizationService;
        _currentUserService = currentUserService;
        _logger = logger;
        _l3CacheService = l3CacheService;
    }

    /// <summary>
    /// Обрабатывает запрос получения файлового дерева
    /// </summary>
    public async Task<GetFileTreeQueryResult> Handle(GetFileTreeQuery request, CancellationToken cancellationToken)
    {
        try
        {
            // Нормализуем путь
            var normalizedPath = NormalizePath(request.Path);
            // This copy carries the normalized path to the loaders, so the loaders and the cache
            // key all work from the same path form.
            var normalizedRequest = new GetFileTreeQuery
            {
                Path = normalizedPath,
                ProjectId = request.ProjectId,
                MaxDepth = request.MaxDepth,
                IncludeHidden = request.IncludeHidden,
                SortBy = request.SortBy,
                SortDirection = request.SortDirection,
                FileExtensionFilter = request.FileExtensionFilter
            };

            _logger.LogDebug("Обработка запроса файлового дерева: путь={OriginalPath} -> {NormalizedPath}, проект={ProjectId}, глубина={MaxDepth}",
                request.Path, normalizedPath, request.ProjectId, request.MaxDepth);

            // Проверяем права доступа к проекту/папке
            var currentUserId = _currentUserService.UserId;
            // An anonymous caller is rejected before the cache is touched. The rights filter below
            // needs a user id.
            if (!currentUserId.HasValue)
            {
                throw new UnauthorizedAccessException("Пользователь не аутентифицирован");
            }

            // ========== L3 CACHE (Директории) ==========
            // Ключ кэша: "dircontents:path:{hashedPath}"
            // ВАЖНО: НЕ делать case-sensitive! Windows паттерн: iProject == iproject == IPROJECT
            // Используем invariant ToLowerInvariant для консистентности ключей
            var pathForKey = normalizedPath.TrimStart('/').ToLowerInvariant();
            // The cache key holds the lowercased path plus project, extension filter and sort, with
            // no user in it. One cached listing therefore serves every caller, and "/Docs" and
            // "/docs" share an entry. Rights are applied after the read, never before the write.
            var cacheKey = $"dircontents:path:{pathForKey}:project:{request.ProjectId}:ext:{request.FileExtensionFilter?.ToLowerInvariant()}:sort:{request.SortBy}:{request.SortDirection}";

            // Пробуем получить из кэша (без фильтрации прав)
            var unfilteredResult = await _l3CacheService.GetDirectoryTreeAsync<GetFileTreeQueryResult>(cacheKey, cancellationToken);

            if (unfilteredResult != null)
            {
                // Cache HIT! Папки и файлы взяты из кэша без фильтрации прав
                _logger.LogDebug("L3 Cache HIT для директории: {Path}", normalizedPath);
            }
            else
            {
                // Cache MISS - загружаем из БД и кэшируем БЕЗ фильтрации прав
                _logger.LogDebug("L3 Cache MISS для директории: {Path}", normalizedPath);

                // Получаем папки (БЕЗ фильтрации прав - сохраняем полный список в кэш)
                var folders = await GetVirtualFoldersAsync(normalizedRequest, cancellationToken);

                // Получаем файлы
                var files = await GetFilesAsync(normalizedRequest, currentUserId.Value, cancellationToken);

                _logger.LogInformation("GetFileTree: {FolderCount} папок, {FileCount} файлов для пути='{Path}'",
                    folders.Count, files.Count, normalizedPath);

                // Применяем сортировку к папкам
                var sortedFolders = SortFolders(folders, request.SortBy, request.SortDirection);

                // Применяем сортировку к файлам
                var sortedFiles = SortFiles(files, request.SortBy, request.SortDirection);

                // Преобразуем в результат БЕЗ фильтрации прав
                // Each folder maps in turn (the repositories share the request's one DbContext),
                // and each mapping makes two repository calls for counts. A listing of N
                // subfolders therefore issues 2N extra queries on a cache miss, in sorted order.
                var folderResults = new List<VirtualFolderResult>();
                foreach (var folder in sortedFolders)
                    folderResults.Add(await MapToVirtualFolderResultAsync(folder, request.ProjectId, cancellationToken));

                // This is the full listing before any read-rights check. It is what gets cached,
                // so it must stay free of per-user filtering, or one user's view would be served
                // to others.
                unfilteredResult = new GetFileTreeQueryResult
                {
                    Path = normalizedPath,
                    Folders = folderResults.ToList(),
                    Files = sortedFiles.Select(MapToVirtualFileResult).ToList(),
                    TotalSize = sortedFiles.Sum(f => f.Versions.LastOrDefault()?.FileSize ?? 0)
                };

                // Сохраняем в кэш БЕЗ фильтрации прав
                try
                {
                    // The root path gets no parent folder id; only a non-root path looks its
                    // folder up. If that lookup finds nothing, the entry is stored with a null
                    // parent id.
                    Guid? cacheParentFolderId = null;
                    if (!string.IsNullOrEmpty(normalizedPath) && normalizedPath != "/" && normalizedPath != "\\")
                    {
                        var currentFolder = await _virtualFolderRepository.GetByPathAsync(normalizedPath, cancellationToken);
                        cacheParentFolderId = currentFolder?.Id;
                    }

                    await _l3CacheService.SetDirectoryTreeAsync(cacheKey, unfilteredResult, cacheParentFolderId, cancellationToken);
                }
                catch (Exception cacheEx)
                {
                    _logger.LogWarning(cacheEx, "Ошибка при сохранении в L3 кеш: {Path}", normalizedPath);
                    // Продолжаем работу даже если кеш не сработал
                }
            }

            // ========== ФИЛЬТРАЦИЯ ПРАВ НА УРОВНЕ ЗАПРОСА ==========
            // ВАЖНО: Фильтруем права ВСЕГДА, как для кэша, так и для БД!
            // Это обеспечивает консистентность faated кэша между разными пользователями

            var permittedFolders = await FilterCachedFoldersByPermissionsAsync(
                unfilteredResult.Folders, currentUserId.Value, cancellationToken);
            var permittedFiles = await FilterCachedFilesByPermissionsAsync(
                unfilteredResult.Files, currentUserId.Value, cancellationToken);

            // Создаем результат с фильтрованными правами
            var result = new GetFileTreeQueryResult
            {
                Path = unfilteredResult.Path,
                Folders = permittedFolders,
                Files = permittedFiles,
                TotalSize = permittedFiles.Sum(f => f.Size)
            };

            _logger.LogDebug("Файловое дерево: {TotalFolders} папок -> {FilteredFolders}, {TotalFiles} файлов -> {FilteredFiles} (после фильтрации прав для userId={UserId})",
                unfilteredResult.Folders.Count, result.Folders.Count, unfilteredResult.Files.Count, result.Files.Count, currentUserId.Value);

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including the unauthenticated case, is logged with the raw request path
            // and rethrown unchanged.
            _logger.LogError(ex, "Ошибка при получении файлового дерева: путь={Path}", request.Path);
            throw;
        }
    }

    /// <summary>
    /// Получает виртуальные папки
    /// </summary>
    private async Task<List<VirtualFolder>> GetVirtualFoldersAsync(GetFileTreeQuery request, CancellationToken cancellationToken)
    {
        // "", "/" and "\" all mean the project root and load root folders by project. Any other
        // path must resolve to a folder, or the result is an empty list rather than an error.
        if (string.IsNullOrEmpty(request.Path) || request.Path == "/" || request.Path == "\\")
        {
            // Получаем корневые папки
            return await _virtualFolderRepository.GetRootFoldersAsync(request.ProjectId, cancellationToken);
        }
        
        var parentFolder = await _virtualFolderRepository.GetByPathAsync(request.Path, cancellationToken);

        return parentFolder != null
            ? await _virtualFolderRepository.GetChildFoldersAsync(parentFolder.Id, request.ProjectId, cancellationToken)
            : []; // Возвращаем пустой список, если родительская папка не найдена
    }

    /// <summary>
    /// Получает файлы
    /// </summary>
    private async Task<List<Domain.Entities.File>> GetFilesAsync(GetFileTreeQuery request, long userId, CancellationToken cancellationToken)
    {
        var files = await _fileRepository.GetByFolderPathAsync(request.Path, request.ProjectId, cancellationToken);

        // Фильтруем по проекту
        if (request.ProjectId.HasValue)
        {
            // Only when a project id is given are files narrowed to that project again after the
            // repository query. With no project id, files are kept as the repository returns them.
            files = files.Where(f => f.ProjectId == request.ProjectId.Value).ToList();
        }

        // Применяем фильтр по расширению файла
        if (!string.IsNullOrEmpty(request.FileExtensionFilter))
        {
            // The filter is a comma list compared against Path.GetExtension. Entries therefore
            // need their leading dot: ".pdf, .DWG" matches "a.pdf" and "b.dwg", but "pdf" matches
            // nothing. Blank entries are dropped. Names with no extension give "", which no
            // trimmed non-empty entry matches.
            var allowedExtensions = request.FileExtensionFilter
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(ext => ext.Trim().ToLowerInvariant())
                .ToHashSet();

            files = files.Where(f =>
            {
                var extension = System.IO.Path.GetExtension(f.Name).ToLowerInvariant();
                return allowedExtensions.Contains(extension);
            }).ToList();
        }

        return files;
    }

    /// <summary>
    /// Фильтрует папки по правам доступа
    /// </summary>
    private async Task<List<VirtualFolder>> FilterFoldersByPermissionsAsync(
        List<VirtualFolder> folders, 
        long userId, 
        CancellationToken cancellationToken)
    {
        var filteredFolders = new List<VirtualFolder>();

        // Checks run one at a time per folder. A check that throws hides that folder rather than
        // failing the whole listing.
        foreach (var folder in folders)
        {
            try
            {
                var hasPermission = await _filePermissionService.CheckPermissionAsync(
                    userId, 
                    folder.Id, 
                    FilePermissionType.Read, 
                    cancellationToken);

                if (hasPermission.IsAllowed)
                {
                    filteredFolders.Add(folder);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при проверке разрешений для папки {FolderId}", folder.Id);
                // В случае ошибки разрешений - скрываем папку (fail-closed)
            }
        }

        return filteredFolders;
    }

    /// <summary>
    /// Фильтрует файлы по правам доступа
    /// </summary>
    private async Task<List<Domain.Entities.File>> FilterFilesByPermissionsAsync(
        List<Domain.Entities.File> files, 
        long userId, 
        CancellationToken cancellationToken)
    {
        var filteredFiles = new List<Domain.Entities.File>();

        // Same rule as for folders: one check per file, and an exception hides the file.
        foreach (var file in files)
        {
            try
            {
                var hasPermission = await _filePermissionService.CheckPermissionAsync(
                    userId, 
                    file.Id, 
                    FilePermissionType.Read, 
                    cancellationToken);

                if (hasPermission.IsAllowed)
                {
                    filteredFiles.Add(file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при проверке разрешений для файла {FileId}", file.Id);
                // В случае ошибки разрешений - скрываем файл (fail-closed)
            }
        }

        return filteredFiles;
    }

    // ==================== КЕШИРОВАННЫЕ ВАРИАНТЫ ФИЛЬТРАЦИИ ПРАВ ====================

    /// <summary>
    /// Фильтрует папки из кеша по правам доступа
    /// </summary>
    private async Task<List<VirtualFolderResult>> FilterCachedFoldersByPermissionsAsync(
        List<VirtualFolderResult> folders,
        long userId,
        CancellationToken cancellationToken)
    {
        var result = new List<VirtualFolderResult>();

        // These filter the already-mapped results taken from the cache or freshly built. A
        // permission check that throws leaves the entry out, so the caller sees fewer items but
        // still gets a response.
        foreach (var folder in folders)
        {
            try
            {
                var hasPermission = await _filePermissionService.CheckPermissionAsync(
                    userId,
                    folder.Id,
                    FilePermissionType.Read,
                    cancellationToken);

                if (hasPermission.IsAllowed)
                {
                    result.Add(folder);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка проверки прав для кешированной папки {FolderId}", folder.Id);
                // В случае ошибки разрешений - скрываем папку (fail-closed)
            }
        }

        return result;
    }

    /// <summary>
    /// Фильтрует файлы из кеша по правам доступа
    /// </summary>
    private async Task<List<VirtualFileResult>> FilterCachedFilesByPermissionsAsync(
        List<VirtualFileResult> files,
        long userId,
        CancellationToken cancellationToken)
    {
        var result = new List<VirtualFileResult>();

        foreach (var file in files)
        {
            try
            {
                var hasPermission = await _filePermissionService.CheckPermissionAsync(
                    userId,
                    file.Id,
                    FilePermissionType.Read,
                    cancellationToken);

                if (hasPermission.IsAllowed)
                {
                    result.Add(file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка проверки прав для кешированного файла {FileId}", file.Id);
                // В случае ошибки разрешений - скрываем файл (fail-closed)
            }
        }

        return result;
    }

    /// <summary>
    /// Сортирует папки
    /// </summary>
    private List<VirtualFolder> SortFolders(
        List<VirtualFolder> folders,
        FileTreeSortBy sortBy,
        SortDirection direction)
    {
        // An unknown sort key, or one that applies only to files (Size, Extension,
        // LastModifiedAt), falls back to Name for folders.
        IOrderedEnumerable<VirtualFolder> sortedFolders = sortBy switch
        {
            FileTreeSortBy.Name => folders.OrderBy(f => f.Name),
            FileTreeSortBy.CreatedAt => folders.OrderBy(f => f.CreatedAt),
            _ => folders.OrderBy(f => f.Name)
        };

        // Descending reverses the ascending order. Items with equal keys therefore also come out
        // in reverse of their stable ascending order.
        return direction == SortDirection.Descending 
            ? sortedFolders.Reverse().ToList()
            : sortedFolders.ToList();
    }

    /// <summary>
    /// Сортирует файлы
    /// </summary>
    private List<Domain.Entities.File> SortFiles(
        List<Domain.Entities.File> files,
        FileTreeSortBy sortBy,
        SortDirection direction)
    {
        IOrderedEnumerable<Domain.Entities.File> sortedFiles = sortBy switch
        {
            FileTreeSortBy.Name => files.OrderBy(f => f.Name),
            FileTreeSortBy.CreatedAt => files.OrderBy(f => f.CreatedAt),
            FileTreeSortBy.LastModifiedAt => files.OrderBy(f => f.Versions.LastOrDefault()?.CreatedAt ?? f.CreatedAt),
            FileTreeSortBy.Size => files.OrderBy(f => f.Versions.LastOrDefault()?.FileSize ?? 0),
            FileTreeSortBy.Extension => files.OrderBy(f => System.IO.Path.GetExtension(f.Name)),
            _ => files.OrderBy(f => f.Name)
        };

        return direction == SortDirection.Descending 
            ? sortedFiles.Reverse().ToList()
            : sortedFiles.ToList();
    }

    /// <summary>
    /// Преобразует папку в результат
    /// </summary>
    private async Task<VirtualFolderResult> MapToVirtualFolderResultAsync(
        VirtualFolder folder, 
        Guid? projectId,
        CancellationToken cancellationToken)
    {
        // Подсчитываем количество подпапок только в рамках того же проекта
        var childFolders = await _virtualFolderRepository.GetChildFoldersAsync(folder.Id, projectId, cancellationToken);
        
        // Подсчитываем количество файлов в папке
        var filesInFolder = await _fileRepository.GetByFolderPathAsync(folder.Path, projectId, cancellationToken);

        return new VirtualFolderResult
        {
            Id = folder.Id,
            Name = folder.Name,
            Path = folder.Path,
            CreatedAt = folder.CreatedAt,
            CreatedBy = folder.CreatedBy?.FullName,
            ProjectId = folder.ProjectId,
            SubfoldersCount = childFolders.Count,
            FilesCount = filesInFolder.Count,
            TotalSize = null, // Будем вычислять при необходимости
            Attributes = System.IO.FileAttributes.Directory,
            IsDirectory = true
        };
    }

    /// <summary>
    /// Преобразует файл в результат
    /// </summary>
    private VirtualFileResult MapToVirtualFileResult(Domain.Entities.File file)
    {
        // The latest version is picked by highest VersionNumber, not by list position. With no
        // versions, Size is 0, LastModifiedAt is the file's creation time and CurrentVersion is 1.
        var latestVersion = file.Versions.OrderByDescending(v => v.VersionNumber).FirstOrDefault();
        
        return new VirtualFileResult
        {
            Id = file.Id,
            Name = file.Name,
            Path = file.Path,
            Size = latestVersion?.FileSize ?? 0,
            CreatedAt = file.CreatedAt,
            LastModifiedAt = latestVersion?.CreatedAt ?? file.CreatedAt,
            CreatedBy = file.CreatedBy?.FullName,
            IsLocked = file.Lock != null && !file.Lock.IsExpired(),
            LockedBy = file.Lock != null && !file.Lock.IsExpired() ? file.Lock.User?.FullName : null,
            CurrentVersion = latestVersion?.VersionNumber ?? 1,
            FileHash = latestVersion?.FileHash,
            MimeType = GetMimeType(file.Name)
        };
    }

    /// <summary>
    /// Определяет MIME-тип по расширению файла
    /// </summary>
    private string? GetMimeType(string fileName)
    {
        // Matching is case-insensitive: "PLAN.DWG" maps like "plan.dwg". Anything not listed,
        // including no extension, is reported as application/octet-stream.
        var extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            ".dwg" => "application/vnd.autodesk.dwg",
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
            _ => "application/octet-stream" // default for unknown types
        };
    }

    /// <summary>
    /// Нормализует путь, гарантируя что он начинается со слеша
    /// </summary>
    private static string NormalizePath(string? path)
    {
        // Null or empty means root. Otherwise backslashes become slashes, a leading slash is
        // ensured and repeated slashes are collapsed: "\\proj\\a" becomes "/proj/a". A trailing
        // slash is kept, so "/a/" and "/a" stay different paths and cache keys.
        if (string.IsNullOrEmpty(path)) return "/";

        // Конвертируем backslashes в forward slashes
        var normalized = path.Replace('\\', '/');

        // Гарантируем ведущий слэш
        if (!normalized.StartsWith("/"))
            normalized = "/" + normalized;

        // Удаляем дублирующиеся слэши (//projects/ → /projects/)
        while (normalized.Contains("//"))
            normalized = normalized.Replace("//", "/");

        return normalized;
    }
}
