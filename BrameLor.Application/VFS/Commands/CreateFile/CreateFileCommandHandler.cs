using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.VFS.Commands.CreateFile;

/// <summary>
/// Обработчик команды создания файла или папки
/// </summary>
public class CreateFileCommandHandler : IRequestHandler<CreateFileCommand, CreateFileCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IVirtualFolderRepository _virtualFolderRepository;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IApplicationDbContext _context;
    private readonly IVFSNotificationService _notificationService;
    private readonly IL3CacheService _l3CacheService;
    private readonly ILogger<CreateFileCommandHandler> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// Создаёт обработчик команды создания VFS-объекта.
    /// </summary>
    public CreateFileCommandHandler(
        IFileRepository fileRepository,
        IVirtualFolderRepository virtualFolderRepository,
        IProjectAuthorizationService projectAuthorizationService,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IApplicationDbContext context,
        IVFSNotificationService notificationService,
        IL3CacheService l3CacheService,
        ILogger<CreateFileCommandHandler> logger,
        IHttpContextAccessor httpContextAccessor)
    {
        _fileRepository = fileRepository;
        _virtualFolderRepository = virtualFolderRepository;
        _projectAuthorizationService = projectAuthorizationService;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _context = context;
        _notificationService = notificationService;
        _l3CacheService = l3CacheService;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Обрабатывает команду создания файла или папки.
    /// </summary>
    public async Task<CreateFileCommandResult> Handle(CreateFileCommand request, CancellationToken cancellationToken)
    {
        // Сквозной correlation —
        // X-Client-Instance-Id инициатора затолкать в SignalR-уведомления, чтобы
        // создатель VFS-объекта гасил СВОЕ own-эхо локально, а не получал stale-resync.
        Guid? senderClientInstanceId = null;
        // The header is optional; a missing or non-GUID value leaves the sender id null, so
        // notifications go out without an origin and the creator's client gets its own change back
        // like any other client.
        if (Guid.TryParse(_httpContextAccessor.HttpContext?.Request.Headers["X-Client-Instance-Id"].FirstOrDefault(), out var ciId))
            senderClientInstanceId = ciId;
        
        _logger.LogInformation("🗂️ CreateFile: Начинаем создание файла/папки: путь={Path}, папка={IsDirectory}, ProjectId={ProjectId}", 
            request.VirtualPath, request.IsDirectory, request.ProjectId);

        var userId = _currentUserService.UserId;
        _logger.LogInformation("🗂️ CreateFile: Текущий пользователь: {UserId}", userId);

        // Everything below dereferences userId.Value, so this check must stay before the first
        // use; a null user fails fast as unauthorized instead of throwing on the nullable.
        if (!userId.HasValue)
        {
            _logger.LogError("🗂️ CreateFile: ❌ Пользователь не авторизован для пути: {Path}", request.VirtualPath);
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        // Определяем ProjectId: либо из запроса, либо из пути
        var projectId = request.ProjectId;
        _logger.LogInformation("🗂️ CreateFile: Исходный ProjectId из запроса: {ProjectId}", projectId);
        _logger.LogInformation("🗂️ CreateFile: ДИАГНОСТИКА - Детали запроса: VirtualPath='{VirtualPath}', IsDirectory={IsDirectory}, Attributes={Attributes}", 
            request.VirtualPath, request.IsDirectory, request.Attributes);
        
        // The path is parsed when no ProjectId was given; a path that lies in a project's tree
        // is checked against that project even when the request names another.
        if (projectId == null)
        {
            _logger.LogInformation("🗂️ CreateFile: ProjectId не указан, пытаемся определить из пути: {Path}", request.VirtualPath);
            _logger.LogInformation("🗂️ CreateFile: ДИАГНОСТИКА - Анализ пути для определения ProjectId...");
            
            // Попробуем определить ProjectId из пути
            projectId = await DetermineProjectIdFromPath(request.VirtualPath, cancellationToken);
            // The path resolver swallows its own exceptions and returns null, so a database error
            // while resolving shows up here as an ArgumentException about the path, not as the
            // original failure.
            if (projectId == null)
            {
                _logger.LogError("🗂️ CreateFile: ❌ Не удалось определить ProjectId для пути: {Path}. Путь разобран неправильно или проект не найден.", request.VirtualPath);
                _logger.LogError("🗂️ CreateFile: ДИАГНОСТИКА - Возможные причины: 1) Путь не содержит имя проекта, 2) Проект не найден в БД, 3) Неправильный формат пути");
                throw new ArgumentException($"Не удалось определить проект для указанного пути: {request.VirtualPath}");
            }
            _logger.LogInformation("🗂️ CreateFile: ✅ ProjectId успешно определен из пути: {ProjectId}", projectId);
        }
        else if (await DetermineProjectIdFromPath(request.VirtualPath, cancellationToken) is { } pathProjectId)
        {
            projectId = pathProjectId;
        }

        // Проверяем права доступа к проекту
        _logger.LogInformation("🗂️ CreateFile: Проверяем права доступа пользователя {UserId} к проекту {ProjectId}", userId.Value, projectId.Value);
        // The project-access check runs before the role policy and before the project row is
        // loaded, so an id with no access is refused without revealing whether such a project
        // exists.
        var hasAccess = await _projectAuthorizationService.HasAccessToProjectAsync(userId.Value, projectId.Value);
        if (!hasAccess)
        {
            _logger.LogError("🗂️ CreateFile: ❌ Отказано в доступе: пользователь={UserId}, проект={ProjectId}, путь={Path}", 
                userId.Value, projectId.Value, request.VirtualPath);
            throw new UnauthorizedAccessException("Недостаточно прав для создания файла в указанном проекте");
        }
        _logger.LogInformation("🗂️ CreateFile: ✅ Права доступа подтверждены");

        // Ролевая политика создания: гостю запрещено создавать объекты в корне проекта;
        // внутри папки проверяется право записи, в корне — право «Загрузка файлов».
        await EnsureVfsCreateAllowedAsync(userId.Value, projectId.Value, request.VirtualPath, request.IsDirectory, cancellationToken);

        // The try block only logs and rethrows; the authorization exceptions above it are outside
        // and are not logged here, while every failure inside is logged once and rethrown
        // unchanged.
        try
        {
            // Проверяем существование проекта
            _logger.LogInformation("🗂️ CreateFile: Ищем проект в базе данных: {ProjectId}", projectId.Value);
            // Loaded after the access checks, so a project id that passed authorization but has no
            // row still ends here as an InvalidOperationException.
            var project = await _context.Projects.FindAsync(new object[] { projectId.Value }, cancellationToken);
            
            if (project == null)
            {
                _logger.LogError("🗂️ CreateFile: ❌ Проект не найден в базе данных: ProjectId={ProjectId}", projectId.Value);
                throw new InvalidOperationException($"Проект с ID {projectId.Value} не найден");
            }
            
            _logger.LogInformation("🗂️ CreateFile: ✅ Проект найден: {ProjectName}", project.Name);

            // Проверяем, существует ли уже папка или файл по этому пути
            if (request.IsDirectory)
            {
                // Для папки проверяем в virtual_folders
                _logger.LogInformation("🗂️ CreateFile: Проверяем существование папки в virtual_folders: {Path}", request.VirtualPath);
                // Folder paths are stored with forward slashes and one leading '/'; "A\B" and
                // "/A/B" must both map to "/A/B" or the existence lookup misses the stored row.
                var normalizedPath = request.VirtualPath.Replace('\\', '/');
                if (!normalizedPath.StartsWith("/")) {
                    normalizedPath = "/" + normalizedPath;
                }
                var existingFolder = await _virtualFolderRepository.GetByPathAsync(normalizedPath, cancellationToken);
                
                // Если папка уже существует - возвращаем её как успех (идемпотентная операция)
                if (existingFolder != null)
                {
                    _logger.LogInformation("🗂️ CreateFile: ✅ Папка уже существует в virtual_folders: {FolderId}, Path={Path} - возвращаем существующую", 
                        existingFolder.Id, existingFolder.Path);
                    
                    return new CreateFileCommandResult
                    {
                        Success = true,
                        FileId = existingFolder.Id,
                        VirtualPath = existingFolder.Path,
                        Name = existingFolder.Name,
                        Size = 0,
                        IsDirectory = true,
                        Attributes = request.Attributes,
                        CreationTime = existingFolder.CreatedAt,
                        LastWriteTime = existingFolder.CreatedAt,
                        LastAccessTime = DateTime.UtcNow,
                        ProjectId = existingFolder.ProjectId,
                        Version = null,
                        IsCached = false,
                        IsLocked = false,
                        Message = "Папка уже существует"
                    };
                }
            }
            else
            {
                // Фильтр временных файлов Office/Explorer/MUI, которые Windows Explorer
                // создает при операциях с .docx:
                // 1. Префиксы ~RF*, ~WRL*, ~$ и файлы с .tmp — временные файлы Office
                // 2. Файлы без расширения с 8-char hex — аварийные файлы Explorer
                // 3. .mun файлы — MUI-ресурсы (кросс-платформенная локализация)
                // 4. Файлы в папке SystemResources — MUI-ресурсы, не принадлежат пользователю
                // Вместо создания записей возвращает фейковый успешный ответ.
                var safeFileName = System.IO.Path.GetFileName(request.VirtualPath);
                var safeExtension = System.IO.Path.GetExtension(safeFileName);
                var normalizedPathForMuiCheck = request.VirtualPath.Replace('\\', '/').ToLowerInvariant();

                // Matching is on the file name only; ".tmp" counts only as the final extension,
                // so a user file such as "report.tmp.docx" is stored normally. The 8-hex rule
                // only applies to names with no extension, e.g. "1A2B3C4D".
                var isTempOfficeFile = safeFileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase)
                    || safeFileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase)
                    || safeFileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase)
                    || safeFileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    || safeFileName.EndsWith(".TMP", StringComparison.Ordinal)
                    || (string.IsNullOrEmpty(safeExtension) && safeFileName.Length == 8
                        && System.Text.RegularExpressions.Regex.IsMatch(safeFileName, "^[0-9A-Fa-f]{8}$"));

                // The path check is done on the lower-cased full path, so any segment named
                // SystemResources in any case, and anything below it, is treated as a resource
                // file.
                var isMuiFile = safeFileName.EndsWith(".mun", StringComparison.OrdinalIgnoreCase)
                    || normalizedPathForMuiCheck.Contains("/systemresources/")
                    || normalizedPathForMuiCheck.EndsWith("/systemresources");

                // This filter runs before the duplicate check so a repeated temporary name never
                // raises a conflict; the fake result carries a fresh random id and a null
                // ProjectId, and nothing is saved, cached or notified, so later lookups by that id
                // or path find nothing.
                if (isTempOfficeFile || isMuiFile)
                {
                    _logger.LogDebug(
                        "📝 CreateFile: Обнаружен временный файл Office/MUI: {FileName}. " +
                        "Возвращаем фейковый успешный ответ БЕЗ создания в БД.",
                        safeFileName);
                    
                    var fakeFileId = Guid.NewGuid();
                    return new CreateFileCommandResult
                    {
                        Success = true,
                        FileId = fakeFileId,
                        VirtualPath = request.VirtualPath.Replace('\\', '/'),
                        Name = safeFileName,
                        IsDirectory = false,
                        Size = 0,
                        Attributes = request.Attributes != 0 ? request.Attributes : System.IO.FileAttributes.Normal,
                        CreationTime = DateTime.UtcNow,
                        LastWriteTime = DateTime.UtcNow,
                        LastAccessTime = DateTime.UtcNow,
                        ProjectId = null,
                        Version = null,
                        IsCached = false,
                        IsLocked = false,
                        Message = "Временный файл Office/MUI - симулирован без создания в БД"
                    };
                }

                // Для файла проверяем в files (выполняем ПОСЛЕ фильтра временных файлов, 
                // чтобы Explorer не вызвал 409 Conflict на временный .tmp файл).
                _logger.LogInformation("🗂️ CreateFile: Проверяем существование файла в files: {Path}", request.VirtualPath);
                
                // 🔧 КРИТИЧЕСКИ ВАЖНО: Нормализуем путь для поиска файла (добавляем "/" в начале)
                var searchNormalizedPath = request.VirtualPath.Replace('\\', '/');
                if (!searchNormalizedPath.StartsWith("/")) {
                    searchNormalizedPath = "/" + searchNormalizedPath;
                }
                
                _logger.LogInformation("🗂️ CreateFile: Нормализованный путь для поиска файла: {NormalizedPath}", searchNormalizedPath);
                // Files, unlike folders, are not idempotent: an existing path raises
                // InvalidOperationException, which the catch below logs and rethrows.
                var existingFile = await _fileRepository.GetByPathAsync(searchNormalizedPath, cancellationToken);
                if (existingFile != null)
                {
                    _logger.LogWarning("❌ CreateFile: Попытка создания файла по уже существующему пути: {Path}, существующий ID={FileId}", 
                        request.VirtualPath, existingFile.Id);
                    throw new InvalidOperationException($"Файл с путем '{request.VirtualPath}' уже существует");
                }
            }

            // Создаем запись в VFS
            var createdAt = DateTime.UtcNow;

            if (request.IsDirectory)
            {
                _logger.LogInformation("🗂️ CreateFile: Создаем папку в virtual_folders");
                
                // Нормализуем путь для корректного определения родительской папки
                var normalizedFolderPath = request.VirtualPath.Replace('\\', '/');
                if (!normalizedFolderPath.StartsWith("/")) {
                    normalizedFolderPath = "/" + normalizedFolderPath;
                }
                
                // Определяем родительскую папку из нормализованного пути
                var pathParts = normalizedFolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                Guid? parentFolderId = null;
                
                // A single-segment path has no parent and is stored with a null ParentFolderId;
                // any deeper path requires the parent row to exist already, so nested folders must
                // be created top-down.
                if (pathParts.Length > 1) // Если есть родительская папка
                {
                    var parentFolderPath = "/" + string.Join("/", pathParts.Take(pathParts.Length - 1));
                    var parentFolder = await _virtualFolderRepository.GetByPathAsync(parentFolderPath, cancellationToken);
                    if (parentFolder == null)
                    {
                        throw new ArgumentException($"Родительская папка не найдена: {parentFolderPath}", nameof(request.VirtualPath));
                    }
                    parentFolderId = parentFolder.Id;
                    _logger.LogInformation("🗂️ CreateFile: Родительская папка: {ParentPath} -> {ParentFolderId}", parentFolderPath, parentFolderId);
                }
                
                var virtualFolder = new VirtualFolder
                {
                    Id = Guid.NewGuid(),
                    Name = System.IO.Path.GetFileName(request.VirtualPath.TrimEnd('\\', '/')),
                    Path = normalizedFolderPath,
                    ProjectId = projectId.Value,
                    CreatedById = userId.Value,
                    CreatedAt = createdAt,
                    ParentFolderId = parentFolderId,
                    Description = "Папка создана через VFS",
                    Metadata = null
                };
                
                _context.VirtualFolders.Add(virtualFolder);
                _logger.LogInformation("🗂️ CreateFile: Создана виртуальная папка: ID={FolderId}, путь={Path}, родитель={ParentId}", 
                    virtualFolder.Id, virtualFolder.Path, virtualFolder.ParentFolderId);
                
                // The folder is saved on its own before the activity record, so if writing
                // activity fails the folder already exists and a retry takes the idempotent branch
                // above.
                await _context.SaveChangesAsync(cancellationToken);

                // Запись в ProjectActivity.
                BrameLor.Application.Dashboard.Common.ProjectActivityWriter.WriteVfsItems(
                    _context, projectId.Value, userId.Value, "vfs_folders_added", "VFS", project?.Name,
                    [new BrameLor.Application.Dashboard.Common.VfsActivityItem(virtualFolder.Name, IsFolder: true)]);

                await _context.SaveChangesAsync(cancellationToken);
                
                _logger.LogInformation("🗂️ CreateFile: ✅ Папка успешно создана в virtual_folders: ID={FolderId}, путь={Path}, проект={ProjectId}", 
                    virtualFolder.Id, virtualFolder.Path, virtualFolder.ProjectId);

                // Инвалидация L3 кеша для родительской папки после создания
                var parentPath = System.IO.Path.GetDirectoryName(virtualFolder.Path.Replace('\\', '/'));
                if (!string.IsNullOrEmpty(parentPath))
                {
                    // Cache and notification failures are logged and swallowed: the row is already
                    // committed, so returning an error here would make the client retry a create
                    // that already succeeded.
                    try
                    {
                        await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
                        _logger.LogDebug("⚡ CreateFile: L3 кеш инвалидирован для родительской папки: {ParentPath}", parentPath);
                    }
                    catch (Exception cacheEx)
                    {
                        _logger.LogWarning(cacheEx, "Ошибка при инвалидации L3 кеша для родительской папки: {ParentPath}", parentPath);
                    }
                }

                // 📡 SignalR уведомление для папки
                try
                {
                    // Folders are notified with a null file id; the sender instance id lets the
                    // creating client suppress its own echo.
                    await _notificationService.NotifyVFSChangedAsync(
                        virtualFolder.Path,
                        "Created",
                        true,
                        null,
                        null,
                        senderClientInstanceId,
                        cancellationToken);
                    _logger.LogDebug("📡 CreateFile: SignalR уведомление отправлено для папки {Path}", virtualFolder.Path);
                }
                catch (Exception notifyEx)
                {
                    _logger.LogWarning(notifyEx, "⚠️ CreateFile: Не удалось отправить SignalR уведомление для папки {Path}", virtualFolder.Path);
                }

                return new CreateFileCommandResult
                {
                    Success = true,
                    FileId = virtualFolder.Id, // Для папок FileId = Id папки в virtual_folders
                    VirtualPath = virtualFolder.Path,
                    Name = virtualFolder.Name,
                    Size = 0,
                    IsDirectory = true,
                    Attributes = request.Attributes,
                    CreationTime = createdAt,
                    LastWriteTime = createdAt,
                    LastAccessTime = createdAt,
                    ProjectId = virtualFolder.ProjectId,
                    Version = null, // У папок нет версий
                    IsCached = false,
                    IsLocked = false,
                    Message = "Папка успешно создана"
                };
            }
            else
            {
                _logger.LogInformation("🗂️ CreateFile: Создаем файл в files");
                
                // 🔧 КРИТИЧЕСКИ ВАЖНО: Нормализуем путь для корректного сохранения файлов (добавляем "/" в начале)
                var normalizedFilePath = request.VirtualPath.Replace('\\', '/');
                if (!normalizedFilePath.StartsWith("/")) {
                    normalizedFilePath = "/" + normalizedFilePath;
                }
                
                _logger.LogInformation("🗂️ CreateFile: Финальный нормализованный путь для сохранения: {NormalizedPath}", normalizedFilePath);
                
                // Unlike folders, a file's parent folder is not looked up or required here; the
                // file is stored by path alone.
                var file = new BrameLor.Domain.Entities.File
                {
                    Id = Guid.NewGuid(),
                    Name = System.IO.Path.GetFileName(request.VirtualPath),
                    Path = normalizedFilePath, // используем нормализованный путь с "/"
                    ProjectId = projectId.Value,
                    CreatedById = userId.Value,
                    CreatedAt = createdAt
                };
                
                _context.Files.Add(file);
                _logger.LogDebug("🗂️ CreateFile: Создана запись файла: ID={FileId}, путь={Path}", 
                    file.Id, file.Path);

                // Создаем первую версию файла 
                // (Версия-First Architecture: файл без версий считается проблемой)
                var fileVersion = new FileVersion
                {
                    Id = Guid.NewGuid(),
                    FileId = file.Id,
                    VersionNumber = 1,
                    FileSize = 0, // При создании файла размер 0
                    FileHash = string.Empty, // Хеш пока пустой
                    CreatedAt = createdAt,
                    CreatedById = userId.Value,
                    ChangeDescription = "Создание файла",
                    IsMajorVersion = true,
                    // Путь хранения версии строится из пути файла и имени проекта.
                    NasPath = Common.Utilities.VFSPathGenerator.GenerateVersionPath(
                        file.Path, project?.Name, 1)
                };
                
                _context.FileVersions.Add(fileVersion);
                _logger.LogDebug("🗂️ CreateFile: Создана первая версия файла: FileId={FileId}, версия={Version}",
                    file.Id, fileVersion.VersionNumber);

                // Unlike folders, no project activity record is written for files in this handler.
                await _context.SaveChangesAsync(cancellationToken);
                
                _logger.LogInformation("🗂️ CreateFile: ✅ Файл успешно создан: ID={FileId}, путь={Path}, проект={ProjectId}", 
                    file.Id, file.Path, file.ProjectId);

                // Инвалидация L3 кеша для родительской папки после создания файла
                var parentPath = System.IO.Path.GetDirectoryName(file.Path.Replace('\\', '/'));
                if (!string.IsNullOrEmpty(parentPath))
                {
                    try
                    {
                        await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
                        _logger.LogDebug("⚡ CreateFile: L3 кеш инвалидирован для родительской папки: {ParentPath}", parentPath);
                    }
                    catch (Exception cacheEx)
                    {
                        _logger.LogWarning(cacheEx, "Ошибка при инвалидации L3 кеша для родительской папки: {ParentPath}", parentPath);
                    }
                }

                // 📡 SignalR уведомление для файла
                try
                {
                    await _notificationService.NotifyVFSChangedAsync(
                        file.Path,
                        "Created",
                        false,
                        null,
                        file.Id,
                        senderClientInstanceId,
                        cancellationToken);
                    _logger.LogDebug("📡 CreateFile: SignalR уведомление отправлено для файла {Path}, FileId={FileId}", file.Path, file.Id);
                }
                catch (Exception notifyEx)
                {
                    _logger.LogWarning(notifyEx, "⚠️ CreateFile: Не удалось отправить SignalR уведомление для пути {Path}", file.Path);
                }

                return new CreateFileCommandResult
                {
                    Success = true,
                    FileId = file.Id, // FileId = Id в files
                    VirtualPath = file.Path,
                    Name = file.Name,
                    Size = fileVersion.FileSize, // Добавляем размер из версии
                    IsDirectory = false,
                    Attributes = request.Attributes,
                    CreationTime = createdAt,
                    LastWriteTime = createdAt,
                    LastAccessTime = createdAt,
                    ProjectId = file.ProjectId,
                    Version = fileVersion.VersionNumber, // ДОБАВЛЯЕМ версию для совместимости с Фазой 2
                    IsCached = false, // Новый файл не в кеше
                    IsLocked = false, // Новый файл не заблокирован
                    Message = "Файл успешно создан"
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании файла: путь={Path}, папка={IsDirectory}", 
                request.VirtualPath, request.IsDirectory);
            throw;
        }
    }

    /// <summary>
    /// Проверка прав на создание файла/папки в VFS для конкретного пользователя:
    ///   1) Гостю (роль «Гость») запрещено создавать объекты непосредственно в корне проекта.
    ///   2) Если целевая папка (путь без последнего сегмента) найдена — требуется право записи
    ///      на эту папку через IFilePermissionService.
    ///   3) Если целевая папка не найдена — гостю создание запрещено, остальным требуется
    ///      право проекта «Загрузка файлов».
    /// </summary>
    /// <param name="userId">id текущего пользователя.</param>
    /// <param name="projectId">id проекта.</param>
    /// <param name="virtualPath">Путь создаваемого объекта; последний сегмент — имя объекта,
    /// всё остальное — путь к целевой папке.</param>
    /// <param name="isDirectory">Признак создания папки.</param>
    /// <exception cref="UnauthorizedAccessException">гость создаёт объект в корне проекта
    /// или вне найденной папки; нет права записи на целевую папку; нет права «Загрузка файлов».</exception>
    private async Task EnsureVfsCreateAllowedAsync(long userId, Guid projectId, string virtualPath, bool isDirectory, CancellationToken cancellationToken)
    {
        // Нормализуем путь — гарантируем ведущий '/'.
        var pathNorm = virtualPath.Replace('\\', '/');
        // Same normalization as in Handle, so both compute identical folder paths for the
        // permission lookup.
        if (!pathNorm.StartsWith('/')) pathNorm = "/" + pathNorm;

        // Сегменты пути: [0]=ProjectName, [1]=Объект, [2...]=вложения.
        // Не более двух сегментов — объект создаётся прямо в корне проекта.
        var pathParts = pathNorm.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Path segment [0] is taken as the project name, so "/P/file.txt" (2 parts) and "/P" (1
        // part) both count as the project root.
        var isDirectChildOfProjectRoot = pathParts.Length <= 2;

        // Гостю строго запрещено создавать объекты на верхнем уровне.
        // Роль гостя определяем по ProjectMember.Role или ProjectRole ("Гость").
        var isGuest = await _context.ProjectMembers
            .Include(pm => pm.ProjectRole)
            .AnyAsync(pm => pm.ProjectId == projectId && pm.UserId == userId && (pm.Role == "Гость" || pm.ProjectRole.Name == "Гость"), cancellationToken);

        // Если создаётся файл/папка прямо в корне проекта — гостю
        // строго запрещено. Гость может создавать только внутри папок с явным правом.
        if (isGuest && isDirectChildOfProjectRoot)
            throw new UnauthorizedAccessException("Гость не может создавать файлы и папки в корне проекта. Используйте папку с правом записи.");

        // Target folder — все части пути кроме последней (last — имя самого объекта).
        Guid? targetFolderId = null;
        // The target folder is the path minus its last segment, e.g. "/P/A/new.txt" gives "/P/A";
        // for a two-part path this is the project root "/P", which is checked only if it exists as
        // a virtual folder row.
        if (pathParts.Length > 1)
        {
            // Берём все части, кроме последней (имя объекта) — и склеиваем обратно путь.
            var folderPath = "/" + string.Join("/", pathParts.Take(pathParts.Length - 1));
            var target = await _virtualFolderRepository.GetByPathAsync(folderPath, cancellationToken);
            targetFolderId = target?.Id;
        }

        // When the target folder exists, only its folder-level write permission is checked and the
        // project-wide "Загрузка файлов" permission is not required.
        if (targetFolderId.HasValue)
        {
            // Целевая папка известна — строгая проверка права записи.
            var writeCheck = await _filePermissionService.CheckPermissionAsync(
                userId, targetFolderId.Value, FilePermissionType.Write, cancellationToken);
            if (!writeCheck.IsAllowed)
            {
                throw new UnauthorizedAccessException("Недостаточно прав для создания в выбранной папке");
            }
        }
        else
        {
            // Целевая папка неизвестна: гостю создание запрещено.
            if (isGuest)
            {
                throw new UnauthorizedAccessException("Гость может создавать объекты только внутри папок с явным правом записи");
            }

            // Admin/member: требуем «Загрузка файлов» на уровне всего проекта.
            if (!await _projectAuthorizationService.HasPermissionAsync(userId, projectId, "Загрузка файлов", cancellationToken))
            {
                throw new UnauthorizedAccessException("Недостаточно прав для создания файлов в проекте");
            }
        }
    }

    /// <summary>
    /// Определяет ProjectId из виртуального пути в файловом дереве
    /// </summary>
    private async Task<Guid?> DetermineProjectIdFromPath(string virtualPath, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Анализируем путь: {Path}", virtualPath);
            
            // Нормализуем путь - убираем ведущий слеш и приводим к единому формату
            var normalizedPath = virtualPath.TrimStart('/', '\\').Replace('\\', '/');
            
            // Разбираем путь на компоненты
            var pathParts = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Исходный путь: '{OriginalPath}', нормализованный: '{NormalizedPath}'", 
                virtualPath, normalizedPath);
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Разобранные части пути: [{Parts}]", 
                string.Join(", ", pathParts));
            
            if (pathParts.Length == 0)
            {
                _logger.LogError("🔍 DetermineProjectIdFromPath: ❌ Путь не содержит частей после trim: {Path}", virtualPath);
                return null;
            }
            
            // Первая часть пути должна быть именем проекта (например, "BrameLorTestNew" из "BrameLorTestNew/Публичный файловый обмен/...")
            var projectIdentifier = pathParts[0];
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Идентификатор проекта: '{Identifier}'", projectIdentifier);
            
            // Тестовый путь разрешается в детерминированный проект (самый ранний неархивный),
            // чтобы результат не зависел от порядка записей, возвращаемых PostgreSQL.
            if (string.Equals(projectIdentifier, "integration-test", StringComparison.OrdinalIgnoreCase))
            {
                var testProject = await _context.Projects
                    .Where(p => !p.IsArchived)
                    .OrderBy(p => p.CreatedAt)
                    .FirstOrDefaultAsync(cancellationToken);

                if (testProject != null)
                {
                    _logger.LogDebug(
                        "Для тестового пути {Path} используется проект {ProjectName} (ID: {ProjectId})",
                        virtualPath,
                        testProject.Name,
                        testProject.Id);
                    return testProject.Id;
                }
            }

            // Сначала пытаемся найти по Id (если имя - это GUID)
            if (Guid.TryParse(projectIdentifier, out var projectGuid))
            {
                var projectById = await _context.Projects
                    .FirstOrDefaultAsync(p => p.Id == projectGuid && !p.IsArchived, cancellationToken);
                
                if (projectById != null)
                {
                    return projectById.Id;
                }
            }
            
            // Затем ищем в virtual_folders корневую папку с именем из первой части пути
            // Путь формируется как "ProjectName/RootFolder/...", значит первая часть - это имя проекта
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Ищем папку проекта в virtual_folders: '/{Name}'", projectIdentifier);
            
            // Нормализуем имя проекта для поиска в virtual_folders (должно начинаться с "/")
            var normalizedFolderPath = "/" + projectIdentifier;
            // This query has no IsArchived filter, unlike the id and name lookups, so a root
            // folder still resolves to its project even if that project is archived.
            var projectRootFolder = await _context.VirtualFolders
                .FirstOrDefaultAsync(vf => vf.Path == normalizedFolderPath && vf.ProjectId != null, cancellationToken);
            
            if (projectRootFolder?.ProjectId != null)
            {
                _logger.LogInformation("🔍 DetermineProjectIdFromPath: ✅ Найдена папка проекта в virtual_folders: {FolderName} -> ProjectId={ProjectId}", 
                    projectRootFolder.Name, projectRootFolder.ProjectId.Value);
                return projectRootFolder.ProjectId.Value;
            }
            
            // Затем ищем проект напрямую по имени
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Папка не найдена в virtual_folders, ищем проект напрямую по имени: '{Name}'", 
                projectIdentifier);
            
            // Name match is exact and case-sensitive as far as the database comparison is;
            // FirstOrDefault gives no order, so duplicate non-archived names resolve to any one of
            // them.
            var projectByName = await _context.Projects
                .FirstOrDefaultAsync(p => p.Name == projectIdentifier && !p.IsArchived, cancellationToken);
            
            if (projectByName != null)
            {
                _logger.LogInformation("🔍 DetermineProjectIdFromPath: ✅ Найден проект по имени: {Name} -> {ProjectId}", 
                    projectByName.Name, projectByName.Id);
                return projectByName.Id;
            }
            
            // Если ничего не найдено - логируем все доступные папки для диагностики
            _logger.LogWarning("🔍 DetermineProjectIdFromPath: ❌ Не найдено ни папки в virtual_folders, ни проекта с именем '{Name}'", 
                projectIdentifier);
            
            // Диагностика: покажем папки проектов в virtual_folders и неархивные проекты
            var availableFolders = await _context.VirtualFolders
                .Where(vf => vf.ProjectId != null)
                .Select(vf => new { vf.Name, vf.Path, vf.ProjectId })
                .ToListAsync(cancellationToken);
                
            var availableProjects = await _context.Projects
                .Where(p => !p.IsArchived)
                .Select(p => new { p.Name, p.Id })
                .ToListAsync(cancellationToken);
            
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Доступные папки в virtual_folders: [{Folders}]", 
                string.Join(", ", availableFolders.Select(f => $"'{f.Name}' @ {f.Path} -> Project {f.ProjectId}")));
            _logger.LogInformation("🔍 DetermineProjectIdFromPath: Доступные проекты в базе: [{Projects}]", 
                string.Join(", ", availableProjects.Select(p => $"'{p.Name}' ({p.Id})")));
            
            return null;
        }
        catch (Exception ex)
        {
            // Any failure here becomes null, which Handle turns into the generic "cannot determine
            // project" error; the real cause is only in this warning.
            _logger.LogWarning(ex, "Ошибка при определении ProjectId из пути: {Path}", virtualPath);
            return null;
        }
    }
}
