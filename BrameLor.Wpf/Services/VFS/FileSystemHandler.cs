/*
 * Serves virtual-file-system reads and writes by checking a hierarchical cache first and calling
 * the server's VFS HTTP API on a miss. Writes are collected as a whole file in memory per path:
 * SetExpectedFileSize grows or cuts that buffer and records the size, MarkTruncate flags the path,
 * and NotifyFileClosedAsync clears the path's write state, uploads the buffer by delta or full
 * transfer, invalidates metadata and caches the content. Metadata and directory reads store what
 * the server returns and report results through FileOperationCompleted. All per-path state is held
 * in concurrent dictionaries that compare paths without regard to case.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Models;
using BrameLor.Application.VFS.Common.Interfaces;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Обработчик файловых операций для виртуальной файловой системы
/// Интегрируется с существующим кэширование и API endpoints
/// </summary>
public partial class FileSystemHandler : IFileSystemHandler
{
    private readonly HttpClient _httpClient;
    private readonly IHierarchicalCacheService _cacheService;
    private readonly IAdaptiveSyncStrategy _syncStrategy;
    private readonly IConfiguration _configuration;
    private readonly ILogger<FileSystemHandler> _logger;
    private readonly INetworkDetectionService _networkDetectionService;
    private readonly IDebugConsoleService _debugConsoleService;
    private readonly IClientIdentityService _clientIdentityService;

    /// <summary>
    /// Holds the full VFS endpoint root built in the constructor; every request URL is formed by
    /// appending a route to it.
    /// </summary>
    private readonly string _vfsApiBaseUrl;

    /// <summary>
    /// Page cache for byte ranges of large files, sized from configuration in the constructor.
    /// </summary>
    private readonly PagedRangeCache _pagedRangeCache;
    private long _pageHitCount;
    private long _pageMissCount;

    public event EventHandler<FileOperationEventArgs> FileOperationCompleted;
    public event EventHandler<LargeFileTransferEventArgs> LargeFileDownloadStarted;
    public event EventHandler<LargeFileTransferEventArgs> LargeFileDownloadCompleted;
    public event EventHandler<FileSaveToServerFailedEventArgs> FileSaveToServerFailed;
    public event EventHandler<FileDownloadProgressEventArgs> FileDownloadProgress;

    private readonly ConcurrentDictionary<Guid, Task<byte[]>> _inFlightDownloads = new();

    /// <summary>
    /// Path-keyed maps use OrdinalIgnoreCase, so "/Docs/A.txt" and "/docs/a.TXT" resolve to the
    /// same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<byte[]>> _inFlightDownloadsByPath =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, Task<byte[]>> _inFlightUncacheableDownloads =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, PartialDownloadTracker> _partialDownloadTrackers =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Кэш базовых версий файлов в памяти клиента для DeltaSync.
    /// Запись обновляется в <see cref="PreserveDeltaBase"/>, очищается в <see cref="ClearDeltaBases"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _deltaBaseByPath =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Накопленные в памяти полные тела файлов при записи.
    /// На <see cref="NotifyFileClosedAsync"/> целый файл уходит на сервер.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _pendingFullFile =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Пути, для которых помечен truncate через <see cref="MarkTruncate"/>
    /// (in-place seed отключён).
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _truncatedPaths =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Кэш fileId по виртуальному пути. Обновляется в <see cref="GetFileInfoAsync"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _knownFileIdsByPath =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Последний запрошенный размер файла (EOF), заданный через <see cref="SetExpectedFileSize"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _expectedFileSizes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Пути в режиме ChunkedWrite, для которых размер в <see cref="_expectedFileSizes"/> не отслеживается.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _chunkedWriteSpillPaths =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Throws ArgumentNullException if any dependency is null, then derives the API root and the
    /// page cache limits from configuration.
    /// </summary>
    public FileSystemHandler(
        HttpClient httpClient,
        IHierarchicalCacheService cacheService,
        IAdaptiveSyncStrategy syncStrategy,
        IConfiguration configuration,
        ILogger<FileSystemHandler> logger,
        INetworkDetectionService networkDetectionService,
        IDebugConsoleService debugConsoleService,
        IClientIdentityService clientIdentityService)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
        _syncStrategy = syncStrategy ?? throw new ArgumentNullException(nameof(syncStrategy));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _networkDetectionService = networkDetectionService ?? throw new ArgumentNullException(nameof(networkDetectionService));
        _debugConsoleService = debugConsoleService ?? throw new ArgumentNullException(nameof(debugConsoleService));
        _clientIdentityService = clientIdentityService ?? throw new ArgumentNullException(nameof(clientIdentityService));

        _vfsApiBaseUrl = _configuration.GetValue<string>("ApiSettings:BaseUrl") ?? "http://localhost:4454";
        _vfsApiBaseUrl = _vfsApiBaseUrl.TrimEnd('/') + "/api/v1/vfs";

        // If either key is absent, the defaults apply: pages of 1 MB and a 128 MB cap on the whole
        // cache.
        var pageSizeMb = _configuration.GetValue<int>("VFS:Cache:LargeFileRangeCache:PageSizeMB", 1);
        var maxCacheSizeMb = _configuration.GetValue<int>("VFS:Cache:LargeFileRangeCache:MaxCacheSizeMB", 128);
        _pagedRangeCache = new PagedRangeCache(pageSizeMb, maxCacheSizeMb);

        _logger.LogInformation(
            "FileSystemHandler: Инициализирован с API URL: {ApiUrl}, PagedRangeCache: pageSize={PageSizeMB}MB, maxCache={MaxCacheMB}MB",
            _vfsApiBaseUrl, pageSizeMb, maxCacheSizeMb);
    }

    /// <summary>
    /// Read from configuration on each access rather than cached. The default 262144000 bytes is
    /// 250 MiB.
    /// </summary>
    public long LargeFileSizeThreshold =>
        _configuration.GetValue<long>("VFS:Cache:LargeFileSizeThreshold", 262144000L);

    /// <summary>
    /// The default 1073741824 bytes is 1 GiB.
    /// </summary>
    public long MaxUploadFileSizeBytes =>
        _configuration.GetValue<long>("FileUpload:MaxFileSizeBytes", 1073741824L);

    /// <summary>
    /// Caps how far SetExpectedFileSize may grow an in-memory write buffer. A larger EOF leaves the
    /// buffer at its current length.
    /// </summary>
    private long MaxPendingFileSize => LargeFileSizeThreshold;

    /// <summary>
    /// Replaces any earlier base for the path. Only the array reference is stored, so later changes
    /// by the caller to the same array also change the base that NotifyFileClosedAsync uses.
    /// </summary>
    public void PreserveDeltaBase(string virtualPath, byte[] data)
    {
        _deltaBaseByPath[virtualPath] = data;
    }

    public void ClearDeltaBases()
    {
        _deltaBaseByPath.Clear();
    }

    public void ClearPagedRangeCache()
    {
        _pagedRangeCache.Clear();
    }

    public void InvalidatePagedRangeCacheForFile(string virtualPath)
    {
        _pagedRangeCache.InvalidateFile(virtualPath);
    }

    /// <summary>
    /// Records the file's new EOF and reshapes the pending buffer to match. Negative sizes are
    /// ignored. Paths in ChunkedWrite mode are not tracked at all. Growth removes the truncate
    /// mark, because the file is being extended, not cut.
    /// </summary>
    public void SetExpectedFileSize(string virtualPath, long expectedSize)
    {
        if (expectedSize < 0)
            return;

        if (ContainsPathKeyed(_chunkedWriteSpillPaths, virtualPath))
        {
            _logger.LogDebug(
                "SetExpectedFileSize: ChunkedWrite-mode для {Path} — не пишем _expectedFileSizes (expected={Expected:N0})",
                virtualPath, expectedSize);
            return;
        }

        // The previous size is read before it is overwritten, because the branch without a pending
        // buffer compares against it to detect growth.
        var hadPreviousSize = TryGetPathKeyed(_expectedFileSizes, virtualPath, out var previousSize);
        var sizeKey = ResolveExistingPathKey(_expectedFileSizes, virtualPath);
        _expectedFileSizes[sizeKey] = expectedSize;

        var pendingKey = ResolveExistingPathKey(_pendingFullFile, virtualPath);
        if (TryGetPathKeyed(_pendingFullFile, virtualPath, out var pending) && pending != null)
        {
            // Growth case. The buffer is reallocated only if the new size fits under
            // MaxPendingFileSize.
            if (expectedSize > pending.Length)
            {
                TryRemovePathKeyed(_truncatedPaths, virtualPath, out _);
                if (expectedSize <= MaxPendingFileSize)
                {
                    // The new array is zero-filled by the runtime, so the added tail reads as
                    // zeros. For example, a 100-byte buffer with an expected size of 150 becomes
                    // 150 bytes: the old 100 bytes followed by 50 zero bytes.
                    var expanded = new byte[expectedSize];
                    Array.Copy(pending, 0, expanded, 0, pending.Length);
                    _pendingFullFile[pendingKey] = expanded;
                    _logger.LogDebug(
                        "SetExpectedFileSize: расширили _pendingFullFile для {Path}: {Old:N0} → {New:N0}",
                        virtualPath, pending.Length, expectedSize);
                    return;
                }

                // Past the cap, the buffer keeps its old length and only the truncate mark is
                // dropped.
                _logger.LogDebug(
                    "SetExpectedFileSize: рост EOF > Max для {Path}: pending={Pending:N0}, expected={Expected:N0} — truncate снят, pending не растим",
                    virtualPath, pending.Length, expectedSize);
                return;
            }

            // Shrink case. An expected size equal to the buffer length leaves the buffer
            // untouched.
            if (expectedSize < pending.Length)
            {
                // Keeps only the prefix. A 100-byte buffer cut to 40 keeps bytes 0–39, and a size
                // of 0 skips the copy and leaves an empty array.
                var truncated = new byte[expectedSize];
                if (expectedSize > 0)
                    Array.Copy(pending, 0, truncated, 0, (int)expectedSize);
                _pendingFullFile[pendingKey] = truncated;
                _logger.LogDebug(
                    "SetExpectedFileSize: усекли _pendingFullFile для {Path}: {Old:N0} → {New:N0}",
                    virtualPath, pending.Length, expectedSize);
            }
        }
        else if (hadPreviousSize && expectedSize > previousSize)
        {
            // Without a buffer, only a real increase over a recorded size clears the mark. The
            // first size recorded for a path never clears it.
            TryRemovePathKeyed(_truncatedPaths, virtualPath, out _);
            _logger.LogDebug(
                "SetExpectedFileSize: рост EOF без pending {Path}: {Old:N0} → {New:N0} — сняли truncate",
                virtualPath, previousSize, expectedSize);
        }
    }

    /// <summary>
    /// The flag stays until SetExpectedFileSize sees the file grow, or until ClearPathWriteState or
    /// NotifyFileClosedAsync removes it.
    /// </summary>
    public void MarkTruncate(string virtualPath)
    {
        _truncatedPaths[virtualPath] = 1;
        _logger.LogDebug("MarkTruncate: путь {Path} — in-place seed отключён", virtualPath);
    }

    /// <summary>
    /// Hands out the stored array itself, so the caller sees the same bytes that will later be
    /// uploaded.
    /// </summary>
    public bool TryGetPendingFileData(string virtualPath, out byte[] data)
    {
        if (TryGetPathKeyed(_pendingFullFile, virtualPath, out var pending))
        {
            data = pending;
            return true;
        }

        data = null;
        return false;
    }

    public bool HasPendingFile(string virtualPath)
    {
        return ContainsPathKeyed(_pendingFullFile, virtualPath);
    }

    public bool HasChunkedWriteSpillPath(string virtualPath)
    {
        return ContainsPathKeyed(_chunkedWriteSpillPaths, virtualPath);
    }

    /// <summary>
    /// Drops every piece of write state for the path, the pending buffer included, without
    /// uploading anything. The delta base and the known file id are left as they are.
    /// </summary>
    public void ClearPathWriteState(string virtualPath)
    {
        TryRemovePathKeyed(_chunkedWriteSpillPaths, virtualPath, out _);
        TryRemovePathKeyed(_expectedFileSizes, virtualPath, out _);
        TryRemovePathKeyed(_truncatedPaths, virtualPath, out _);
        TryRemovePathKeyed(_pendingFullFile, virtualPath, out _);
    }

    public void ClearAllChunkedWriteSpillPaths()
    {
        _chunkedWriteSpillPaths.Clear();
    }

    /// <summary>
    /// Clears size, truncate and ChunkedWrite tracking first, so a close without buffered data
    /// still leaves the path clean. Because the buffer is taken out of the map before upload, a
    /// second close for the same path finds nothing and returns.
    /// </summary>
    public async Task NotifyFileClosedAsync(string virtualPath)
    {
        TryRemovePathKeyed(_expectedFileSizes, virtualPath, out _);
        TryRemovePathKeyed(_truncatedPaths, virtualPath, out _);
        TryRemovePathKeyed(_chunkedWriteSpillPaths, virtualPath, out _);

        if (!TryRemovePathKeyed(_pendingFullFile, virtualPath, out var fullData))
            return;

        // Resolved outside the try, so the file id is also available to the cache write at the
        // end, which runs even when the upload fails.
        var fileId = await GetFileIdFromPathAsync(virtualPath);
        try
        {
            // An in-memory base from PreserveDeltaBase takes precedence. An empty array counts as
            // no base.
            byte[] localDeltaBase = null;
            if (TryGetPathKeyed(_deltaBaseByPath, virtualPath, out var storedBase) && storedBase.Length != 0)
                localDeltaBase = storedBase;

            // A base counts only when the file id is known. With no id, hasCachedBase stays false
            // even if a local base was preserved, which steers the strategy away from delta.
            var hasCachedBase = false;
            if (fileId.HasValue)
            {
                if (localDeltaBase != null)
                {
                    hasCachedBase = true;
                }
                else
                {
                    // Checks whether the cache service holds a usable base. The bytes themselves
                    // are not passed on, so a delta upload in this case gets a null
                    // localDeltaBase.
                    var cachedBase = await _cacheService.GetLocalFileForUploadDeltaAsync(fileId.Value, default);
                    hasCachedBase = cachedBase != null && cachedBase.Length != 0;
                }
            }

            // The strategy chooses delta or full upload from size, extension, Normal priority and
            // whether a base exists.
            var syncMethod = await _syncStrategy.DetermineSyncMethodAsync(new FileUpdateContext
            {
                FileSize = fullData.Length,
                FileType = Path.GetExtension(virtualPath),
                Priority = SyncPriority.Normal,
                HasCachedBase = hasCachedBase
            }, default);

            _logger.LogInformation(
                "NotifyFileClosedAsync: Отправка полного файла {Path} ({Size:N0} байт), метод: {Method}, hasCachedBase: {HasBase}",
                virtualPath, fullData.Length, syncMethod, hasCachedBase);

            int bytesWritten;
            // Every upload starts at offset 0, because the buffer holds the whole file rather than
            // a changed range.
            if (syncMethod == SyncMethod.DeltaSync)
                bytesWritten = await WriteFileWithDeltaSyncAsync(virtualPath, fullData, 0L, localDeltaBase);
            else
                bytesWritten = await WriteFileFullAsync(virtualPath, fullData, 0L);

            _logger.LogDebug(
                "NotifyFileClosedAsync: Файл {Path} отправлен на сервер ({BytesWritten:N0} байт, метод: {Method})",
                virtualPath, bytesWritten, syncMethod);
            _debugConsoleService.AddMessage(
                DebugMessageCategory.FileUpload,
                $"{Path.GetFileName(virtualPath)}: Chunked write complete -> {syncMethod} ({fullData.Length:N0} байт)");

            // Stale metadata is dropped so the next GetFileInfoAsync fetches the new size and time
            // from the server.
            await _cacheService.InvalidateMetadataAsync(virtualPath, default);
            // Windows separators are turned back into virtual ones: "/docs/a.txt" gives "\docs",
            // which becomes "/docs", and "/a.txt" gives "/". A bare name such as "a.txt" yields an
            // empty string, so no directory is invalidated.
            var parentPath = Path.GetDirectoryName(virtualPath)?.Replace('\\', '/');
            if (!string.IsNullOrEmpty(parentPath))
                await _cacheService.InvalidateDirectoryContentsAsync(parentPath, default);
        }
        catch (Exception ex)
        {
            // Failures are reported through FileSaveToServerFailed and FileOperationCompleted
            // instead of being rethrown. The buffer has already been removed, so the data is not
            // kept for a retry.
            _logger.LogError(ex, "NotifyFileClosedAsync: Ошибка при отправке полного файла {Path} на сервер", virtualPath);
            RaiseFileSaveToServerFailed(virtualPath, ex);
            OnFileOperationCompleted(FileOperationType.Write, virtualPath, false, TimeSpan.Zero, ex, "NotifyFileClosedAsync upload failed");
        }

        // Runs whether or not the upload succeeded, so the local cache holds the written content
        // whenever the file id is known.
        if (fileId.HasValue)
        {
            await _cacheService.SetFileAsync(fileId.Value, fullData, DateTime.UtcNow, CachePriority.Normal, default);
            _logger.LogDebug(
                "Chunked write complete: закешировали полный файл {Path} ({Size:N0} байт)",
                virtualPath, fullData.Length);
        }
    }

    /// <summary>
    /// Cache-first lookup. Both a hit and a server fetch record the file id in _knownFileIdsByPath.
    /// Any exception gives null, the same result as a missing file.
    /// </summary>
    public async Task<VirtualFileInfo> GetFileInfoAsync(string virtualPath)
    {
        try
        {
            _logger.LogTrace("GetFileInfo для {VirtualPath}", virtualPath);

            var cached = await _cacheService.GetMetadataAsync(virtualPath, DateTime.MinValue, default);
            if (cached != null)
            {
                _logger.LogDebug("[CACHE HIT] GetFileInfo: {VirtualPath}", virtualPath);
                if (cached.FileId.HasValue)
                    _knownFileIdsByPath[virtualPath] = cached.FileId.Value;
                return cached;
            }

            _logger.LogInformation("[HTTP] Cache MISS — загружаем метаданные {VirtualPath} с сервера", virtualPath);
            var serverInfo = await GetFileInfoFromServerAsync(virtualPath);
            if (serverInfo == null)
            {
                _logger.LogDebug("[HTTP] Файл {VirtualPath} не найден на сервере", virtualPath);
                await _cacheService.InvalidateMetadataAsync(virtualPath, default);
                return null;
            }

            var lastWriteTime = serverInfo.LastWriteTime;
            _logger.LogDebug("[CACHE SET] Метаданные {VirtualPath} сохранены в кэш (L1/L2)", virtualPath);
            // The cache entry is stamped with the server's last write time rather than the current
            // time.
            await _cacheService.SetMetadataAsync(virtualPath, serverInfo, lastWriteTime, CachePriority.Normal, default);
            if (serverInfo.FileId.HasValue)
                _knownFileIdsByPath[virtualPath] = serverInfo.FileId.Value;

            return serverInfo;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetFileInfoAsync failed for: {VirtualPath}", virtualPath);
            return null;
        }
    }

    /// <summary>
    /// Maps HTTP results to null or a VirtualFileInfo. Only a successful parse raises a success
    /// event. Status-code failures and cancellation return null without raising any event.
    /// </summary>
    private async Task<VirtualFileInfo> GetFileInfoFromServerAsync(string virtualPath)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            _logger.LogTrace("FileSystemHandler: GetFileInfoFromServer для {VirtualPath}", virtualPath);

            // The whole path goes into one query value, so slashes and spaces are escaped:
            // "/docs/a b.txt" becomes "%2Fdocs%2Fa%20b.txt".
            var encodedPath = Uri.EscapeDataString(virtualPath);
            var url = _vfsApiBaseUrl + "/meta?path=" + encodedPath;
            var response = await _httpClient.GetAsync(url);
            var statusCode = (int)response.StatusCode;

            // These statuses get their own log message and level. Any other non-success code falls
            // through to the generic check below.
            switch (statusCode)
            {
                case 404:
                    _logger.LogTrace("FileSystemHandler: Файл не найден {VirtualPath}", virtualPath);
                    return null;
                case 401:
                    _logger.LogWarning("FileSystemHandler: Ошибка авторизации при получении метаданных {VirtualPath}", virtualPath);
                    return null;
                case 403:
                    _logger.LogWarning("FileSystemHandler: Нет прав доступа к {VirtualPath}", virtualPath);
                    return null;
                case 500:
                    _logger.LogError("FileSystemHandler: Внутренняя ошибка сервера при получении метаданных {VirtualPath}", virtualPath);
                    return null;
                case 409:
                    _logger.LogWarning("FileSystemHandler: Файл заблокирован {VirtualPath}", virtualPath);
                    return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "FileSystemHandler: HTTP ошибка {StatusCode} при получении метаданных {VirtualPath}",
                    statusCode, virtualPath);
                return null;
            }

            // The body is read as JSON into the server DTO and then converted to the client model.
            var json = await response.Content.ReadAsStringAsync();
            var info = ConvertToVirtualFileInfo(JsonSerializer.Deserialize<FileMetadataDto>(json, GetJsonReadOptions()));
            OnFileOperationCompleted(FileOperationType.GetInfo, virtualPath, true, stopwatch.Elapsed, null, null);
            _logger.LogTrace("FileSystemHandler: GetFileInfoFromServer успешно выполнен для {VirtualPath}", virtualPath);
            return info;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "FileSystemHandler: HTTP ошибка при получении метаданных {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.GetInfo, virtualPath, false, stopwatch.Elapsed, ex, null);
            return null;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("FileSystemHandler: Операция отменена для {VirtualPath}", virtualPath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileSystemHandler: Ошибка в GetFileInfoFromServer для {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.GetInfo, virtualPath, false, stopwatch.Elapsed, ex, null);
            return null;
        }
    }

    public bool IsFileCachedLocally(Guid fileId)
    {
        return _cacheService.IsFileCachedLocally(fileId);
    }

    /// <summary>
    /// Cache-first directory listing. A cache hit also raises a success event. A null from the
    /// server becomes an empty sequence and is cached like any listing, and every error also
    /// returns an empty sequence, so callers cannot tell a failure from an empty folder.
    /// </summary>
    public async Task<IEnumerable<VirtualFileInfo>> GetDirectoryContentsAsync(string virtualPath)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            _logger.LogTrace("🔍 GetDirectoryContents для '{VirtualPath}'", virtualPath);

            var cached = await _cacheService.GetDirectoryContentsAsync(virtualPath, DateTime.MinValue, default);
            if (cached != null)
            {
                _logger.LogDebug(
                    "[CACHE HIT] GetDirectoryContents: '{VirtualPath}', элементов: {Count}",
                    virtualPath, cached.Count());
                OnFileOperationCompleted(FileOperationType.ListDirectory, virtualPath, true, stopwatch.Elapsed, null, null);
                return cached;
            }

            _logger.LogInformation("[HTTP] Cache MISS — загружаем содержимое директории '{VirtualPath}' с сервера", virtualPath);
            var serverContents = await GetDirectoryContentsFromServerAsync(virtualPath);
            var normalizedContents = serverContents ?? Enumerable.Empty<VirtualFileInfo>();
            var cachedAt = DateTime.UtcNow;

            _logger.LogDebug(
                "[CACHE SET] Содержимое директории '{VirtualPath}' в кэш (L1/L2), элементов: {Count}",
                virtualPath, normalizedContents.Count());
            // The timestamp is the time the listing was fetched, since a directory has no single
            // write time from the server here.
            await _cacheService.SetDirectoryContentsAsync(virtualPath, normalizedContents, cachedAt, CachePriority.Normal, default);

            OnFileOperationCompleted(FileOperationType.ListDirectory, virtualPath, true, stopwatch.Elapsed, null, null);
            _logger.LogTrace(
                "✅ GetDirectoryContents для '{VirtualPath}' завершен за {ElapsedMs}ms, элементов: {Count}",
                virtualPath, stopwatch.ElapsedMilliseconds, normalizedContents.Count());
            return normalizedContents;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "GetDirectoryContentsAsync: HTTP ошибка для {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.ListDirectory, virtualPath, false, stopwatch.Elapsed, ex, null);
            return Enumerable.Empty<VirtualFileInfo>();
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("GetDirectoryContentsAsync: Операция отменена для {VirtualPath}", virtualPath);
            return Enumerable.Empty<VirtualFileInfo>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetDirectoryContentsAsync failed for: {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.ListDirectory, virtualPath, false, stopwatch.Elapsed, ex, null);
            return Enumerable.Empty<VirtualFileInfo>();
        }
    }
}
