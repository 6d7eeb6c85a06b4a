/*
 * Handles the command that prepares an upload. It checks that the caller is authenticated and may
 * access the project, and rejects names of Office temporary files. When a file already exists at
 * the path, it requires OverwriteExisting plus Write permission on that file. It then creates a
 * storage adapter and uses DetermineAccessStrategy to choose between a direct NAS URL and a proxy
 * URL. It makes sure a File record exists for the path, saving a new one when needed, and returns
 * the URL with an expiry and a size limit from GetMaxFileSize. Any exception is logged with the
 * path and rethrown unchanged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Commands.GetFileUploadUrl;

/// <summary>
/// Обработчик команды получения URL для загрузки файла
/// </summary>
public class GetFileUploadUrlCommandHandler : IRequestHandler<GetFileUploadUrlCommand, GetFileUploadUrlCommandResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStorageAdapterFactory _storageAdapterFactory;
    /// <summary>
    /// Used both to resolve which project owns the path's root folder and to add and save a new
    /// File record.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetFileUploadUrlCommandHandler> _logger;

    public GetFileUploadUrlCommandHandler(
        IFileRepository fileRepository,
        IFilePermissionService filePermissionService,
        IProjectAuthorizationService projectAuthorizationService,
        ICurrentUserService currentUserService,
        IStorageAdapterFactory storageAdapterFactory,
        IApplicationDbContext context,
        ILogger<GetFileUploadUrlCommandHandler> logger)
    {
        _fileRepository = fileRepository;
        _filePermissionService = filePermissionService;
        _projectAuthorizationService = projectAuthorizationService;
        _currentUserService = currentUserService;
        _storageAdapterFactory = storageAdapterFactory;
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// All checks run before anything is written, so a rejected request leaves the database
    /// untouched.
    /// </summary>
    public async Task<GetFileUploadUrlCommandResult> Handle(GetFileUploadUrlCommand request, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Обработка команды получения URL для загрузки: путь={Path}, проект={ProjectId}, размер={ExpectedSize} байт", 
                request.Path, request.ProjectId, request.ExpectedSizeBytes);
            
            // 1. Получение ID текущего пользователя
            var currentUserId = _currentUserService.UserId;
            // A missing user id is treated as unauthenticated and stops the command before any
            // lookup.
            if (!currentUserId.HasValue)
            {
                throw new UnauthorizedAccessException("Пользователь не аутентифицирован");
            }

            // 2. Проверка доступа к проекту, в дереве которого лежит путь (иначе — к указанному)
            var rootFolderPath = "/" + request.Path.Trim('/').Split('/')[0];
            // A root folder bound to a project decides the project and overrides
            // request.ProjectId, which is used only when no such folder is found. Example:
            // "/projA/docs/a.txt" trims to "projA/docs/a.txt", and its first segment gives
            // "/projA". A bare "a.txt" gives "/a.txt".
            var projectId = await _context.VirtualFolders
                .Where(vf => vf.Path == rootFolderPath && vf.ProjectId != null)
                .Select(vf => vf.ProjectId)
                .FirstOrDefaultAsync(cancellationToken) ?? request.ProjectId;
            // Access is checked against the resolved projectId, which may differ from the project
            // named in the request.
            var hasProjectAccess = await _projectAuthorizationService.HasAccessToProjectAsync(
                currentUserId.Value, 
                projectId, 
                cancellationToken);

            if (!hasProjectAccess)
            {
                throw new UnauthorizedAccessException("Недостаточно прав для загрузки файлов в проект");
            }

            // 3. ЗАЩИТА ОТ ВРЕМЕННЫХ ФАЙЛОВ ОФИСА ("~RF", "~WRL", "~$", ".tmp")
            var fileName = Path.GetFileName(request.Path);
            // All four tests ignore case. A match ends the command with an exception, so the
            // caller gets an error rather than a silent skip, and the outer catch logs it again at
            // error level.
            if (fileName.StartsWith("~RF", StringComparison.OrdinalIgnoreCase) ||
                fileName.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) ||
                fileName.StartsWith("~$", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("📝 GetFileUploadUrl: Обнаружен временный файл Office: {FileName}. Операция игнорирована.", fileName);
                throw new InvalidOperationException($"Временные файлы Office не могут быть загружены: {fileName}");
            }

            // 4. Проверяем существующий файл
            var existingFile = await _fileRepository.GetByPathAsync(request.Path, cancellationToken);
            // Stays null for a new path, so the result's ExistingFile is non-null exactly when a
            // file was found.
            FileInfo? existingFileInfo = null;
            
            if (existingFile != null)
            {
                // Without the overwrite flag the command fails before any permission lookup on the
                // existing file.
                if (!request.OverwriteExisting)
                {
                    throw new InvalidOperationException($"Файл уже существует по пути: {request.Path}. Используйте OverwriteExisting=true для перезаписи.");
                }

                // Проверка прав на перезапись существующего файла
                var permissionCheck = await _filePermissionService.CheckPermissionAsync(
                    currentUserId.Value,
                    existingFile.Id,
                    Domain.Entities.FilePermissionType.Write,
                    cancellationToken);

                // Overwriting needs Write permission on this specific file, on top of the project
                // access checked earlier.
                if (!permissionCheck.IsAllowed)
                {
                    throw new UnauthorizedAccessException("Недостаточно прав для перезаписи файла");
                }

                // The current version may be null, in which case size and version number are
                // reported as 0.
                var currentVersion = existingFile.GetCurrentVersion();
                existingFileInfo = new FileInfo
                {
                    Id = existingFile.Id,
                    Name = existingFile.Name,
                    SizeBytes = currentVersion?.FileSize ?? 0,
                    CreatedAt = existingFile.CreatedAt,
                    LastModifiedAt = existingFile.CreatedAt,
                    CurrentVersion = currentVersion?.VersionNumber ?? 0
                };

                _logger.LogInformation("Подготовка к перезаписи существующего файла: {Path}, версия: {Version}", 
                    request.Path, currentVersion?.VersionNumber ?? 0);
            }

            // 5. Создаем адаптер хранилища
            var storageType = "SynologyNAS"; // В будущем можно получать из конфигурации
            // The adapter is chosen purely by the storage type name passed in.
            var storageAdapter = _storageAdapterFactory.Create(storageType);

            // 6. Определяем стратегию доступа
            var isDirectNASAccess = DetermineAccessStrategy(request, request.ForceProxy);
            // Nothing in this handler assigns headers, so the result carries null here.
            Dictionary<string, string>? additionalHeaders = null;

            // 7. Создаем ссылку для загрузки
            string? uploadUrl = null;
            // The direct URL is requested only when both the strategy and the adapter type agree.
            // DetermineAccessStrategy returns false on every path, so as written the proxy branch
            // is taken.
            if (isDirectNASAccess && storageAdapter.StorageType == "SynologyNAS")
            {
                // Пытаемся получить прямую ссылку на NAS
                uploadUrl = await storageAdapter.GetTemporaryUploadUrlAsync(
                    request.Path, 
                    request.ExpirationTime, 
                    cancellationToken);

                // A null direct URL fails the command instead of falling back to the proxy link.
                if (uploadUrl == null)
                {
                    throw new InvalidOperationException("Не удалось создать прямую ссылку на NAS для загрузки");
                }

                _logger.LogInformation("Создана прямая ссылка на NAS для загрузки: {Path}", request.Path);
            }
            else
            {
                // Создаем прокси-ссылку через наш сервер
                uploadUrl = $"/api/v1/vfs/upload/{Uri.EscapeDataString(request.Path)}";
                
                // The proxy URL escapes the whole path as one segment, so its slashes become %2F.
                // For example, "/projA/a.txt" becomes "/api/v1/vfs/upload/%2FprojA%2Fa.txt".
                _logger.LogInformation("Создана прокси-ссылка для загрузки: {Path}", request.Path);
            }

            // 8. Создаем токен для загрузки
            var uploadToken = Guid.NewGuid().ToString();
            
            // 9. Создаем или обновляем запись о файле
            Domain.Entities.File targetFile;
            
            // An existing record is left as it was; SaveChangesAsync below still runs for it.
            if (existingFile != null)
            {
                // Для существующего файла просто обновляем запись
                targetFile = existingFile;
                _logger.LogDebug("Обновлена запись существующего файла: {Path}", request.Path);
            }
            else
            {
                // Для нового файла создаем новую запись
                targetFile = new Domain.Entities.File
                {
                    Id = Guid.NewGuid(),
                    Name = Path.GetFileName(request.Path),
                    Path = request.Path,
                    ProjectId = projectId,
                    CreatedById = currentUserId.Value,
                    CreatedAt = DateTime.UtcNow
                };
                
                // The new record takes the project resolved in step 2 and the last path segment as
                // its name.
                _context.Files.Add(targetFile);
                _logger.LogDebug("Создана запись нового файла: {Path}, ID: {FileId}", request.Path, targetFile.Id);
            }
            
            // Saving happens only after the URL was obtained, so a failure to get a direct NAS
            // link adds no record.
            await _context.SaveChangesAsync(cancellationToken);

            // 10. Рассчитываем время истечения
            var expiresAt = DateTime.UtcNow.Add(request.ExpirationTime);

            // ExpiresAt is measured from the moment after saving, as UtcNow plus the requested
            // ExpirationTime.
            return new GetFileUploadUrlCommandResult
            {
                Success = true,
                UploadUrl = uploadUrl,
                UploadToken = uploadToken,
                ExpiresAt = expiresAt,
                IsDirectNASAccess = isDirectNASAccess,
                MaxFileSizeBytes = GetMaxFileSize(request.ExpectedSizeBytes),
                Message = isDirectNASAccess ? 
                    "Создана прямая ссылка на NAS для загрузки" : 
                    "Создана прокси-ссылка для загрузки",
                AdditionalHeaders = additionalHeaders,
                StorageType = storageType,
                ExistingFile = existingFileInfo
            };
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace. Authorization and validation failures
            // are logged at error level too.
            _logger.LogError(ex, "Ошибка при создании URL для загрузки: путь={Path}", request.Path);
            throw;
        }
    }

    /// <summary>
    /// Определяет стратегию доступа к файлу (прямой доступ к NAS или через прокси)
    /// </summary>
    private bool DetermineAccessStrategy(GetFileUploadUrlCommand request, bool forceProxy)
    {
        // Если принудительно указано использовать прокси
        if (forceProxy)
        {
            // Forcing the proxy short-circuits before the size is looked at.
            return false;
        }

        // Независимо от ожидаемого размера загрузка идет через прокси
        if (request.ExpectedSizeBytes.HasValue)
        {
            return false;
        }

        // Like the two branches above, the fallback returns false, so every call yields proxy
        // access.
        return false;
    }

    /// <summary>
    /// Определяет максимальный размер файла
    /// </summary>
    private long GetMaxFileSize(long? expectedSize)
    {
        // Если ожидаемый размер известен, добавляем 10% запаса
        if (expectedSize.HasValue)
        {
            // Ten percent is added with integer division, then capped at 10 GiB (10737418240
            // bytes). Example: 1000 gives 1000 + 100 = 1100, and 9 gives 9 + 0 = 9. Without an
            // expected size the limit is 1 GiB.
            return Math.Min(expectedSize.Value + (expectedSize.Value / 10), 10L * 1024 * 1024 * 1024); // Максимум 10 GB
        }

        // По умолчанию какой-то разумный лимит
        return 1L * 1024 * 1024 * 1024; // 1 GB
    }
}
