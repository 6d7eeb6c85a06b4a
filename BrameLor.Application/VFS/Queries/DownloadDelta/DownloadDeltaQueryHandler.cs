/*
 * Serves the current bytes of a virtual file to a client that may already hold an older copy,
 * answering with not-modified, a binary delta or the full content. Handle checks the caller,
 * resolves the file and its latest version, and compares hashes. It then reads the current bytes
 * through the storage adapter. Only when the client's claimed version checks out does it ask
 * TryGetVersionDataAsync for the old bytes and GenerateOctodiffDelta for the diff. The delta is
 * sent only when it is smaller than DeltaThresholdRatio of the full size, and every other path
 * returns the full bytes.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using System.Security.Cryptography;

namespace BrameLor.Application.VFS.Queries.DownloadDelta;

public class DownloadDeltaQueryHandler : IRequestHandler<DownloadDeltaQuery, DownloadDeltaResult>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFileVersionRepository _fileVersionRepository;
    private readonly IFilePermissionService _filePermissionService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// One adapter serves both reads: the latest version's bytes and the client's older version
    /// used as the delta base.
    /// </summary>
    private readonly IStorageAdapter _storageAdapter;
    private readonly ILogger<DownloadDeltaQueryHandler> _logger;

    /// <summary>
    /// Максимальный ratio размера дельты к размеру файла.
    /// Если дельта больше — дешевле скачать целиком.
    /// </summary>
    private const double DeltaThresholdRatio = 0.7;

    public DownloadDeltaQueryHandler(
        IFileRepository fileRepository,
        IFileVersionRepository fileVersionRepository,
        IFilePermissionService filePermissionService,
        ICurrentUserService currentUserService,
        IStorageAdapter storageAdapter,
        ILogger<DownloadDeltaQueryHandler> logger)
    {
        _fileRepository = fileRepository;
        _fileVersionRepository = fileVersionRepository;
        _filePermissionService = filePermissionService;
        _currentUserService = currentUserService;
        _storageAdapter = storageAdapter;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order: missing user, then missing file, then denied read, then missing
    /// version. Each failure throws before any storage read happens.
    /// </summary>
    public async Task<DownloadDeltaResult> Handle(
        DownloadDeltaQuery request,
        CancellationToken cancellationToken)
    {
        // 1. Авторизация
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        // 2. Найти файл
        var file = await _fileRepository.GetByPathAsync(request.VirtualPath, cancellationToken)
            ?? throw new FileNotFoundException($"Файл не найден: {request.VirtualPath}");

        // 3. Проверить права на чтение
        var permCheck = await _filePermissionService.CheckPermissionAsync(
            currentUserId, file.Id, FilePermissionType.Read, cancellationToken);

        // A denied read throws the same exception type as a missing user, so callers cannot tell
        // the two apart by type.
        if (!permCheck.IsAllowed)
        {
            throw new UnauthorizedAccessException($"Нет прав на чтение файла {file.Id}");
        }

        // 4. Получить последнюю версию
        var latestVersion = await _fileVersionRepository.GetLatestVersionAsync(file.Id, cancellationToken)
            ?? throw new FileNotFoundException($"Версия файла не найдена: {request.VirtualPath}");

        // A null stored hash becomes empty, and because empty client hashes are excluded below,
        // such a version can never produce NotModified.
        var serverHash = latestVersion.FileHash ?? string.Empty;

        // 5. Файл не изменился — NotModified
        if (!string.IsNullOrEmpty(request.ClientHash) &&
            string.Equals(request.ClientHash, serverHash, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug(
                "Delta download: файл не изменился {Path}, hash={Hash}",
                request.VirtualPath, serverHash);

            // Nothing is read from storage here, so FullFileSize comes from the version's stored
            // FileSize rather than a byte count.
            return new DownloadDeltaResult
            {
                NotModified = true,
                ServerHash = serverHash,
                FullFileSize = latestVersion.FileSize,
                ServerVersion = latestVersion.VersionNumber
            };
        }

        // 6. Прочитать актуальную версию с NAS
        var nasPath = latestVersion.NasPath ?? request.VirtualPath;
        // The read uses the version's NasPath and falls back to the virtual path only when NasPath
        // is null.
        var serverData = await _storageAdapter.RetrieveFileAsync(nasPath, cancellationToken);

        // Empty stored content goes back as a full file of size 0. This also guarantees the delta
        // ratio further down never divides by zero.
        if (serverData.Length == 0)
        {
            return new DownloadDeltaResult
            {
                Data = serverData,
                IsDelta = false,
                ServerHash = serverHash,
                FullFileSize = 0,
                ServerVersion = latestVersion.VersionNumber
            };
        }

        // 7. Если нет клиентской версии — отдаём полный файл
        if (string.IsNullOrEmpty(request.ClientHash))
        {
            // An empty client hash means there is no base to diff against, so the full bytes are
            // sent.
            _logger.LogDebug(
                "Delta download: нет клиентского хеша, отправляем полный файл {Path} ({Size} байт)",
                request.VirtualPath, serverData.Length);

            return new DownloadDeltaResult
            {
                Data = serverData,
                IsDelta = false,
                ServerHash = serverHash,
                FullFileSize = serverData.Length,
                ServerVersion = latestVersion.VersionNumber
            };
        }

        // 8. Попытаться получить клиентскую версию файла для вычисления дельты
        // The delta base is used only when the client's hash matches the stored hash of that version.
        if (request.ClientVersion.HasValue &&
            string.Equals(
                (await _fileVersionRepository.GetByVersionNumberAsync(
                    file.Id, request.ClientVersion.Value, cancellationToken))?.FileHash,
                request.ClientHash,
                StringComparison.OrdinalIgnoreCase))
        {
            // This is reached only when the named version exists and has a non-null hash; a
            // missing version or a null hash fails the comparison and the full file is sent.
            var clientVersionData = await TryGetVersionDataAsync(
                file.Id, request.ClientVersion.Value, cancellationToken);

            // Null means the lookup or read failed or no storage path is set. Null and empty bases
            // both skip the delta.
            if (clientVersionData != null && clientVersionData.Length > 0)
            {
                var delta = GenerateOctodiffDelta(clientVersionData, serverData);
                // For example, a 300-byte delta of a 1000-byte file gives 0.3 and the delta is
                // sent. An 800-byte delta gives 0.8 and the full file is sent, as does exactly
                // 0.7, since the test is strict.
                var deltaRatio = (double)delta.Length / serverData.Length;

                // 9. Если дельта выгодна — отдаём её
                if (deltaRatio < DeltaThresholdRatio)
                {
                    _logger.LogInformation(
                        "Delta download: дельта {Path} v{ClientVer}->v{ServerVer}, delta={DeltaSize} байт ({Ratio:P0} от full={FullSize})",
                        request.VirtualPath, request.ClientVersion.Value, latestVersion.VersionNumber, delta.Length, deltaRatio, serverData.Length);

                    // The client must apply the delta to its bytes of ClientVersion. ServerHash
                    // and FullFileSize describe the rebuilt file, not the delta.
                    return new DownloadDeltaResult
                    {
                        Data = delta,
                        IsDelta = true,
                        ServerHash = serverHash,
                        FullFileSize = serverData.Length,
                        ServerVersion = latestVersion.VersionNumber
                    };
                }

                // The computed delta is discarded and control falls through to the full-file
                // return.
                _logger.LogDebug(
                    "Delta download: дельта слишком велика ({Ratio:P0}), отправляем полный файл {Path}",
                    deltaRatio, request.VirtualPath);
            }
        }

        // 10. Отдаём полный файл
        return new DownloadDeltaResult
        {
            Data = serverData,
            IsDelta = false,
            ServerHash = serverHash,
            FullFileSize = serverData.Length,
            ServerVersion = latestVersion.VersionNumber
        };
    }

    /// <summary>
    /// Fetches the version record again and reads its bytes from NasPath, with no fallback to the
    /// virtual path. Any missing record, empty path or thrown exception yields null, so the caller
    /// sends the full file.
    /// </summary>
    private async Task<byte[]?> TryGetVersionDataAsync(
        Guid fileId,
        int versionNumber,
        CancellationToken ct)
    {
        try
        {
            var clientVersion = await _fileVersionRepository.GetByVersionNumberAsync(
                fileId, versionNumber, ct);

            if (clientVersion == null)
                return null;

            var clientNasPath = clientVersion.NasPath ?? string.Empty;
            if (string.IsNullOrEmpty(clientNasPath))
                return null;

            return await _storageAdapter.RetrieveFileAsync(clientNasPath, ct);
        }
        catch (Exception ex)
        {
            // The exception is logged at debug level only and is not rethrown.
            _logger.LogDebug(ex, "Не удалось загрузить версию {Version} файла {FileId}", versionNumber, fileId);
            return null;
        }
    }

    /// <summary>
    /// Builds a signature of the base (the client's old bytes), then has the delta builder express
    /// the target (current bytes) as operations against that signature. The result can rebuild the
    /// target only from the same base bytes.
    /// </summary>
    private static byte[] GenerateOctodiffDelta(byte[] baseData, byte[] targetData)
    {
        using var signatureStream = new MemoryStream();
        using var baseStream = new MemoryStream(baseData);
        new Octodiff.Core.SignatureBuilder().Build(baseStream, new Octodiff.Core.SignatureWriter(signatureStream));
        // The writer leaves the stream at its end, so it is rewound before the reader consumes it.
        signatureStream.Position = 0;

        using var targetStream = new MemoryStream(targetData);
        using var deltaOutStream = new MemoryStream();

        var deltaBuilder = new Octodiff.Core.DeltaBuilder();
        deltaBuilder.BuildDelta(targetStream,
            new Octodiff.Core.SignatureReader(signatureStream, new Octodiff.Diagnostics.NullProgressReporter()),
            new Octodiff.Core.AggregateCopyOperationsDecorator(new Octodiff.Core.BinaryDeltaWriter(deltaOutStream)));

        // ToArray returns only the written length, not the stream's spare capacity.
        return deltaOutStream.ToArray();
    }
}
