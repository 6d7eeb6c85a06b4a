/*
 * Produces a download link and metadata for one version of a virtual file without moving any
 * bytes. Handle checks the caller, resolves the file by path, checks read permission, picks the
 * requested or latest version, takes that version's first location, and creates a storage adapter
 * for its storage type. DetermineAccessStrategy and the adapter's storage type decide between a
 * temporary direct link from the adapter and a relative proxy URL. Any exception along the way is
 * logged with the path and rethrown unchanged.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using File = BrameLor.Domain.Entities.File;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.VFS.Queries.GetFileDownloadUrl;

/// <summary>
/// Обработчик запроса на получение ссылки для скачивания файла
/// </summary>
public class GetFileDownloadUrlQueryHandler : IRequestHandler<GetFileDownloadUrlQuery, GetFileDownloadUrlQueryResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// The factory builds an adapter per call from the location's storage type, so different
    /// versions can be served by different adapters.
    /// </summary>
    private readonly IStorageAdapterFactory _storageAdapterFactory;
    private readonly ILogger<GetFileDownloadUrlQueryHandler> _logger;

    public GetFileDownloadUrlQueryHandler(
        IFileRepository fileRepository,
        IFileVersionRepository fileVersionRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IStorageAdapterFactory storageAdapterFactory,
        ILogger<GetFileDownloadUrlQueryHandler> logger)
    {
        _fileRepository = fileRepository;
        _fileVersionRepository = fileVersionRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _storageAdapterFactory = storageAdapterFactory;
        _logger = logger;
    }

    /// <summary>
    /// The whole body sits in one try block, so authorization, not-found and storage failures all
    /// pass through the same log-and-rethrow handler.
    /// </summary>
    public async Task<GetFileDownloadUrlQueryResult> Handle(GetFileDownloadUrlQuery request, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Обработка запроса ссылки для скачивания: путь={Path}, версия={Version}",
                request.Path, request.Version);

            // Проверяем права доступа к файлу
            var currentUserId = _currentUserService.UserId;
            if (currentUserId == null)
            {
                throw new UnauthorizedAccessException("Пользователь не аутентифицирован");
            }

            // Находим файл по пути
            var file = await _fileRepository.GetByPathAsync(request.Path, cancellationToken);
            if (file == null)
            {
                throw new FileNotFoundException($"Файл не найден по пути: {request.Path}");
            }

            // Проверяем права на чтение
            var accessResult = await _filePermissionService.CheckPermissionAsync(
                currentUserId.Value, file.Id, FilePermissionType.Read, cancellationToken);

            if (!accessResult.IsAllowed)
            {
                throw new UnauthorizedAccessException("Недостаточно прав для доступа к файлу");
            }

            // Определяем версию файла
            FileVersion fileVersion;
            // An explicit version must exist and never falls back to latest. A null version means
            // the latest one, and a file with no versions throws.
            if (request.Version.HasValue)
            {
                fileVersion = await _fileVersionRepository.GetByVersionNumberAsync(
                    file.Id, request.Version.Value, cancellationToken);

                if (fileVersion == null)
                {
                    throw new FileNotFoundException($"Версия {request.Version.Value} файла не найдена");
                }
            }
            else
            {
                fileVersion = await _fileVersionRepository.GetLatestVersionAsync(file.Id, cancellationToken);

                if (fileVersion == null)
                {
                    throw new FileNotFoundException("Файл не имеет версий");
                }
            }

            // Получаем информацию о расположении файла
            var fileLocation = fileVersion.Locations.FirstOrDefault();
            // Only the first entry of Locations is used. A version with no locations throws
            // InvalidOperationException.
            if (fileLocation == null)
            {
                throw new InvalidOperationException("Файл не имеет информации о расположении");
            }

            // Создаем адаптер хранилища
            var storageAdapter = _storageAdapterFactory.Create(fileLocation.StorageType);

            // Определяем стратегию доступа
            var isDirectNASAccess = DetermineAccessStrategy(file, fileVersion, request.ForceProxy);

            string downloadUrl;
            // After either link is built, this is set to UtcNow plus ExpirationTime, so the
            // one-hour default gives a UTC time one hour after the call. It is set for proxy links
            // too.
            DateTime expiresAt;
            Dictionary<string, string>? additionalHeaders = null;

            // A direct link needs both the strategy flag and an adapter whose StorageType equals
            // "SynologyNAS" exactly (case-sensitive). A null URL from the adapter throws.
            if (isDirectNASAccess && storageAdapter.StorageType == "SynologyNAS")
            {
                // Прямая ссылка на NAS
                downloadUrl = await storageAdapter.GetTemporaryDownloadUrlAsync(
                    fileLocation.StoragePath,
                    request.ExpirationTime,
                    cancellationToken) ?? throw new InvalidOperationException("Не удалось создать прямую ссылку на NAS");

                _logger.LogInformation("Создана прямая ссылка на NAS для файла: {Path}, размер: {Size} байт",
                    request.Path, fileVersion.FileSize);
            }
            else
            {
                // Прокси ссылка через сервер
                var encodedPath = Uri.EscapeDataString(request.Path);
                // EscapeDataString also escapes slashes, so "projects/blueprint.dwg" becomes
                // "projects%2Fblueprint.dwg" in the query string. The link is relative and carries
                // no token of its own.
                downloadUrl = $"/api/v1/vfs/download?path={encodedPath}";

                if (request.Version.HasValue)
                {
                    // The version is added only when the caller asked for one, so a link made for
                    // the latest version carries no version number.
                    downloadUrl += $"&version={request.Version.Value}";
                }

                _logger.LogInformation("Создана прокси-ссылка для файла: {Path}, размер: {Size} байт",
                    request.Path, fileVersion.FileSize);
            }

            // Устанавливаем время истечения
            expiresAt = DateTime.UtcNow.Add(request.ExpirationTime);

            // Формируем результат
            var result = new GetFileDownloadUrlQueryResult
            {
                DownloadUrl = downloadUrl,
                ExpiresAt = expiresAt,
                IsDirectNASAccess = isDirectNASAccess,
                FileSizeBytes = fileVersion.FileSize,
                FileHash = fileVersion.FileHash,
                Message = isDirectNASAccess
                    ? "Создана прямая ссылка на NAS"
                    : "Создана прокси-ссылка через сервер",
                AdditionalHeaders = additionalHeaders,
                StorageType = fileLocation.StorageType,
                FileVersion = new FileVersionInfo
                {
                    VersionNumber = fileVersion.VersionNumber,
                    CreatedAt = fileVersion.CreatedAt,
                    CreatedBy = fileVersion.CreatedBy?.FullName ?? "Неизвестный",
                    ChangeDescription = fileVersion.ChangeDescription
                }
            };

            // In the result, FileHash may be null, and CreatedBy falls back to the fixed "unknown"
            // text when no creator is loaded.
            return result;
        }
        catch (Exception ex)
        {
            // Expected failures such as a missing file are logged at error level too. The bare
            // throw keeps the original exception and stack trace.
            _logger.LogError(ex, "Ошибка при создании ссылки для скачивания: путь={Path}", request.Path);
            throw;
        }
    }

    /// <summary>
    /// Определяет стратегию доступа к файлу (прямой NAS или прокси)
    /// </summary>
    /// <param name="file">Файл</param>
    /// <param name="fileVersion">Версия файла</param>
    /// <param name="forceProxy">Принудительно использовать прокси</param>
    /// <returns>true если можно использовать прямой доступ к NAS</returns>
    private bool DetermineAccessStrategy(File file, FileVersion fileVersion, bool forceProxy)
    {
        if (forceProxy)
            return false;

        // Пока всегда используем прокси
        return false;
    }
}
