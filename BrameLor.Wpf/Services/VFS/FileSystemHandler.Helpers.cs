/*
 * These helper members of FileSystemHandler do five jobs. They upload a byte buffer to the VFS
 * server as a multipart POST, turn API metadata DTOs into VirtualFileInfo, raise the handler's
 * completion and save-failure events, clear directory and per-file caches, and call the permission
 * endpoints. The nested PagedRangeCache keeps fixed-size pages of file data keyed by path, page
 * start and version stamp, evicts the least recently used pages once a byte limit is reached, and
 * tracks in-flight page downloads so that callers asking for one page get the same Task.
 * InvalidateMetadataCache links the two cache layers by clearing the cache service's metadata
 * entry and then every cached page of that path. Event raising and cache invalidation catch and
 * log their own exceptions, while a failed upload throws to its caller. The static known-id
 * helpers match and rewrite path keys without regard to case, so entries can follow a renamed file
 * or folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VirtualFile = BrameLor.Wpf.Services.VFS.VirtualFileInfo;
using Octodiff.Core;
using Octodiff.Diagnostics;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Handler для файловой системы с поддержкой Range-запросов и кэшированием
    /// </summary>
    public partial class FileSystemHandler : IFileSystemHandler
    {
        /// <summary>
        /// Загружает файл через /upload-stream.
        /// </summary>
        /// <param name="virtualPath">Виртуальный путь на сервере</param>
        /// <param name="data">Данные для записи</param>
        /// <param name="offset">Смещение записи</param>
        /// <param name="sendExpectedHash">Вычислять и отправлять SHA-256 хеш</param>
        private async Task<int> WriteFileStreamingAsync(string virtualPath, byte[] data, long offset, bool sendExpectedHash = true)
        {
            // The stopwatch runs until the response has been read and parsed, so the logged time
            // and speed cover the whole round trip, not only sending the body.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The multipart body is created before the try block so that the finally block can
            // dispose it even when the request or the response parsing throws.
            var content = new MultipartFormDataContent();

            try
            {
                // Добавляем метаданные
                content.Add(new StringContent(virtualPath), "virtualPath");
                content.Add(new StringContent(offset.ToString()), "offset");

                // The expected SHA-256 is added only when the write starts at offset 0 and the
                // caller has not turned it off with sendExpectedHash; writes at any other offset
                // never carry it.
                if (offset == 0 && sendExpectedHash)
                {
                    var expectedHash = ComputeSha256Hex(data);
                    content.Add(new StringContent(expectedHash), "expectedHash");
                }

                // Добавляем сами данные
                var fileName = Path.GetFileName(virtualPath);
                var fileContent = new ByteArrayContent(data);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The file part is named "file" and carries only the last segment of the virtual
                // path as its file name; the full path travels separately in the virtualPath
                // field.
                content.Add(fileContent, "file", fileName);

                _logger.LogDebug("🚀 WriteFileStreamingAsync: Отправляем multipart запрос для {Path}, размер: {Size} байт",
                    virtualPath, data.Length);

                // The endpoint is built from _vfsApiBaseUrl, unlike the permission calls below,
                // which pass relative URLs to the HttpClient.
                var response = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/upload-stream", content);

                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("WriteFileStreamingAsync: HTTP {Status} для {Path}: {Body}",
                        (int)response.StatusCode, virtualPath, errorText);
                    // Any non-success status, not only a storage-limit one, ends in an exception
                    // built by VfsStorageLimitException.FromHttp from the status code and response
                    // body; the body is logged before the throw.
                    throw VfsStorageLimitException.FromHttp((int)response.StatusCode, errorText);
                }

                // Парсим ответ
                var responseText = await response.Content.ReadAsStringAsync();
                var uploadResponse = System.Text.Json.JsonSerializer.Deserialize<StreamUploadResponseDto>(
                    responseText, GetJsonReadOptions());

                stopwatch.Stop();
                // Speed is in MB/s, and the elapsed time is floored at 0.001 s so that a
                // sub-millisecond upload causes no division by zero. Example: 5,242,880 bytes (5
                // MB) in 250 ms gives 5 / 0.25 = 20 MB/s; the same buffer at 0 ms would report
                // 5000 MB/s.
                var speedMBps = (data.Length / 1024.0 / 1024.0) / Math.Max(stopwatch.ElapsedMilliseconds / 1000.0, 0.001);
                _logger.LogDebug("✅ WriteFileStreamingAsync: Файл {Path} загружен успешно, размер: {Size} байт, время: {Duration}мс, скорость: {Speed:F2} МБ/с",
                    virtualPath, data.Length, stopwatch.ElapsedMilliseconds, speedMBps);

                // Обновляем статистику сети реальными данными
                // Скорость передаётся в Мбит/с
                if (speedMBps > 0)
                {
                    // The network service takes megabits per second, so the 20 MB/s of the example
                    // is reported as 160; an empty buffer gives 0 MB/s and is skipped by the check
                    // above.
                    _networkDetectionService.UpdateFromRealTransfer(speedMBps * 8); // МБ/с -> Мбит/с
                }

                // Пишем в консоль отладки информацию о записи (формат для удобной проверки)
                _debugConsoleService.AddMessage(
                    BrameLor.Wpf.Models.DebugMessageCategory.FileUpload,
                    $"{Path.GetFileName(virtualPath)}, размер {data.Length:N0} байт, " +
                    $"длительность {stopwatch.ElapsedMilliseconds}мс, " +
                    $"скорость {speedMBps:F1} МБ/с");

                // The returned count comes from the server's BytesWritten, not from data.Length,
                // and is narrowed from long to int.
                return (int)uploadResponse.BytesWritten;
            }
            finally
            {
                // Disposing the multipart content also disposes the string and byte-array parts
                // that were added to it.
                content?.Dispose();
            }
        }

        /// <summary>
        /// SHA-256 в нижнем регистре через System.Security.Cryptography
        /// </summary>
        private static string ComputeSha256Hex(byte[] data)
        {
            // Convert.ToHexString produces upper-case hex, so the result is lowered to a
            // 64-character lower-case string before it is sent as expectedHash.
            return Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
        }

        /// <summary>
        /// Конвертирует FileMetadataDto (из API) в VirtualFileInfo (из VFS.P2P)
        /// </summary>
        private static VirtualFile ConvertToVirtualFileInfo(FileMetadataDto dto)
        {
            // Identity, version and times come from the DTO's derived properties (FileId parsed
            // from Id, Version from CurrentVersion or Versions), and a null LockedBy becomes an
            // empty LockedByUser.
            return new VirtualFile
            {
                VirtualPath = dto.VirtualPath,
                Name = dto.Name,
                Size = dto.Size,
                IsDirectory = dto.IsDirectory,
                Attributes = dto.Attributes,
                CreationTime = dto.CreationTime,
                LastWriteTime = dto.LastWriteTime,
                LastAccessTime = dto.LastAccessTime,
                FileId = dto.FileId,
                ProjectId = dto.ProjectId,
                Version = dto.Version,
                IsCached = dto.IsCached,
                IsLocked = dto.IsLocked,
                LockedByUser = dto.LockedBy ?? string.Empty
            };
        }

        /// <summary>
        /// Опции JSON сериализации
        /// </summary>
        private static System.Text.Json.JsonSerializerOptions GetJsonReadOptions()
        {
            // A new options instance is built on every call; case-insensitive matching lets server
            // JSON in any casing bind to the PascalCase DTO properties.
            return new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNameCaseInsensitive = true
            };
        }

        /// <summary>
        /// Опции для записи
        /// </summary>
        private static System.Text.Json.JsonSerializerOptions GetJsonWriteOptions()
        {
            // These options write camelCase names, so for example CreateFileRequestDto.VirtualPath
            // is serialized as virtualPath.
            return new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };
        }

        /// <summary>
        /// Генерирует событие FileOperationCompleted.
        /// </summary>
        private void OnFileOperationCompleted(FileOperationType operationType, string virtualPath, bool success, TimeSpan duration, Exception? error = null, string? details = null)
        {
            // Subscriber exceptions are caught and logged here, so a failing event handler never
            // turns a finished file operation into an error for the caller.
            try
            {
                var eventArgs = new FileOperationEventArgs
                {
                    OperationType = operationType,
                    VirtualPath = virtualPath,
                    Success = success,
                    Duration = duration,
                    Error = error,
                    Details = details
                };
                FileOperationCompleted?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "FileSystemHandler: Ошибка при генерации события FileOperationCompleted");
            }
        }

        private void RaiseFileSaveToServerFailed(string virtualPath, Exception? error = null)
        {
            try
            {
                // Only a VfsStorageLimitException supplies a user-facing message; for any other
                // error, or no error at all, UserMessage stays null, and FileName is always the
                // last segment of the path.
                var msg = error is VfsStorageLimitException storage
                    ? storage.Message
                    : null;
                FileSaveToServerFailed?.Invoke(this, new FileSaveToServerFailedEventArgs
                {
                    VirtualPath = virtualPath,
                    FileName = System.IO.Path.GetFileName(virtualPath),
                    UserMessage = msg
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "FileSystemHandler: Ошибка при генерации события FileSaveToServerFailed");
            }
        }

        /// <summary>
        /// Инвалидирует кэш родительской директории и генерирует событие её обновления
        /// </summary>
        private async Task InvalidateParentDirectoryCacheAsync(string virtualPath)
        {
            try
            {
                // GetParentPath returns null only for an empty path, "/" or "\\"; a file directly
                // under the root gets "/" and takes the second branch, which invalidates the same
                // root directory.
                var parentPath = GetParentPath(virtualPath);
                if (string.IsNullOrEmpty(parentPath))
                {
                    _logger.LogTrace("🗑️ Инвалидация кэша корневой директории '/' для {VirtualPath}", virtualPath);
                    
                    // Вызываем инвалидацию кэша для корневой директории
                    await _cacheService.InvalidateDirectoryContentsAsync("/");

                    // Генерируем событие обновления директории
                    OnFileOperationCompleted(FileOperationType.DirectoryChanged, "/", true, TimeSpan.Zero, null, $"Directory updated after creating {virtualPath}");
                    // Returning here keeps the root case from reaching the general branch with a
                    // null parent path.
                    return;
                }

                _logger.LogTrace("🗑️ Инвалидация кэша родительской директории '{ParentPath}' для {VirtualPath}", parentPath, virtualPath);

                // Вызываем инвалидацию кэша для конкретной родительской директории
                await _cacheService.InvalidateDirectoryContentsAsync(parentPath);

                // Генерируем событие обновления родительской директории
                OnFileOperationCompleted(FileOperationType.DirectoryChanged, parentPath, true, TimeSpan.Zero, null, $"Directory updated after creating {virtualPath}");
            }
            catch (Exception ex)
            {
                // Failures from the cache service or from raising the event are logged and not
                // rethrown, so callers never see them.
                _logger.LogWarning(ex, "❌ Ошибка при инвалидации кэша родительской папки для {VirtualPath}", virtualPath);
            }
        }

        /// <summary>
        /// Returns the parent directory with a leading slash and forward slashes, accepting either
        /// separator and ignoring leading and trailing slashes. Examples: "/docs/report.txt",
        /// "docs\\report.txt" and "/docs/sub/" give "/docs"; "/report.txt" gives "/"; "/", "\\" or
        /// an empty string give null.
        /// </summary>
        private string? GetParentPath(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath) || virtualPath == "/" || virtualPath == "\\")
                return null;
            
            // Нормализуем путь
            virtualPath = virtualPath.Replace('\\', '/').Trim('/');
            
            var lastSlashIndex = virtualPath.LastIndexOf('/');
            // A path with no slash left after trimming is a single segment in the root; a path of
            // only slashes such as "//" trims to empty and also ends here with "/".
            if (lastSlashIndex <= 0)
                return "/"; // Корень
            
            // Example: "docs/sub/a.txt" has its last slash at index 8, so the result is
            // "/docs/sub".
            return "/" + virtualPath.Substring(0, lastSlashIndex);
        }

        /// <summary>
        /// True only for a single non-empty segment: "/a.txt" and "a.txt\\" count as root-level,
        /// while "/docs/a.txt" and "/" do not.
        /// </summary>
        private bool IsRootLevelPath(string virtualPath)
        {
            if (string.IsNullOrEmpty(virtualPath))
                return false;
            
            // Нормализуем путь
            virtualPath = virtualPath.Replace('\\', '/').Trim('/');
            
            // Если путь не пустой и не содержит слешей - это файл в корне
            return !string.IsNullOrEmpty(virtualPath) && !virtualPath.Contains('/');
        }

        /// <summary>
        /// Инвалидирует кэш метаданных файла
        /// </summary>
        /// <param name="fileName">Имя файла для инвалидации кэша</param>
        public async void InvalidateMetadataCache(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return;

            // The cache service's metadata entry is cleared first, and only after that await
            // completes are the file's pages dropped.
            await _cacheService.InvalidateMetadataAsync(fileName);
            // The page cache matches by the ordinal prefix "path|", so fileName must be spelled
            // exactly as the virtual path that was used when the pages were stored.
            _pagedRangeCache.InvalidateFile(fileName);

            _logger.LogTrace("🗑️ Инвалидирован кэш метаданных и page-cache для {FileName} на всех уровнях", fileName);
        }

        /// <summary>
        /// Статистика кэша метаданных и page-cache для файлов (количество записей и размер page-cache в байтах)
        /// </summary>
        public async Task<(int count, long sizeBytes)> GetMetadataCacheStatsAsync()
        {
            // A failure while reading the metadata statistics leaves the count at 0 instead of
            // failing the whole call.
            var metadataCacheCount = 0;
            
            // Получаем количество элементов кэша метаданных
            try
            {
                var stats = await _cacheService.GetFileMetadataCacheStatsAsync();
                metadataCacheCount = stats.Item1;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "FileSystemHandler: Ошибка при получении статистики кэша метаданных");
            }
            
            // The page-cache size is read through the property, which takes the cache's own lock.
            long pageCacheBytes = _pagedRangeCache.CurrentSizeBytes;
            
            return (metadataCacheCount, pageCacheBytes);
        }

        /// <summary>
        /// Mutable counters for one partly downloaded file; LastActivity starts at the moment the
        /// tracker is created, in UTC.
        /// </summary>
        private sealed class PartialDownloadTracker
        {
            public int ChunkCount;
            public long TotalBytes;
            public long FileSize;
            public DateTime LastActivity = DateTime.UtcNow;
        }

        /// <summary>
        /// Кэш данных page-cache с LRU-вытеснением.
        /// Страницы вычисляются как [offset / pageSize * pageSize .. + pageSize],
        /// поэтому смещения страниц никогда не пересекаются.
        /// </summary>
        private sealed class PagedRangeCache
        {
            /// <summary>
            /// One cached page; LruNode points at the page's key in _lruOrder, so a hit can move it
            /// to the front without searching the list.
            /// </summary>
            private sealed class PageEntry
            {
                public byte[] Data = Array.Empty<byte>();
                public LinkedListNode<string>? LruNode;
            }

            private readonly long _pageSizeBytes;
            private readonly long _maxCacheSizeBytes;
            /// <summary>
            /// Invariant: _currentSizeBytes equals the sum of Data.Length over all entries in
            /// _pages, and it is changed only under _lock.
            /// </summary>
            private long _currentSizeBytes;
            private readonly object _lock = new();
            private readonly Dictionary<string, PageEntry> _pages = new(StringComparer.Ordinal);
            /// <summary>
            /// Keys run from most recently used (First) to least recently used (Last); eviction
            /// always takes from Last.
            /// </summary>
            private readonly LinkedList<string> _lruOrder = new();
            /// <summary>
            /// In-flight downloads live in a separate concurrent dictionary outside _lock and are
            /// not touched by Clear or InvalidateFile; an entry stays until RemoveInFlightDownload
            /// is called with the same path, page start and version stamp.
            /// </summary>
            private readonly ConcurrentDictionary<string, Task<byte[]>> _inFlightPageDownloads = new(StringComparer.Ordinal);

            /// <summary>
            /// Both sizes are given in megabytes and stored in bytes. Example: pageSizeMB 4 gives
            /// 4,194,304-byte pages, and maxCacheSizeMB 256 gives a 268,435,456-byte limit.
            /// </summary>
            public PagedRangeCache(long pageSizeMB, long maxCacheSizeMB)
            {
                _pageSizeBytes = pageSizeMB * 1024 * 1024;
                _maxCacheSizeBytes = maxCacheSizeMB * 1024 * 1024;
            }

            public long PageSizeBytes => _pageSizeBytes;

            /// <summary>
            /// Rounds an offset down to a page boundary. Example with 4 MB pages: offset 10,000,000
            /// gives 2 × 4,194,304 = 8,388,608.
            /// </summary>
            public long GetPageStart(long offset) => (offset / _pageSizeBytes) * _pageSizeBytes;

            /// <summary>
            /// Every page is full length except the last one of a file. Example: file size
            /// 10,000,000 and page start 8,388,608 give min(4,194,304, 1,611,392) = 1,611,392
            /// bytes.
            /// </summary>
            public int GetPageLength(long pageStart, long fileSize) =>
                (int)Math.Min(_pageSizeBytes, fileSize - pageStart);

            /// <summary>
            /// The version stamp is part of the key, so pages stored under one stamp are never
            /// returned for another; InvalidateFile still removes them all, because it matches only
            /// the "path|" prefix.
            /// </summary>
            private static string MakeKey(string virtualPath, long pageStart, long versionStamp) =>
                $"{virtualPath}|{pageStart}|{versionStamp}";

            public bool TryGetPage(string virtualPath, long pageStart, long versionStamp, out byte[]? pageData)
            {
                string key = MakeKey(virtualPath, pageStart, versionStamp);
                lock (_lock)
                {
                    // On a hit, the node moves to the front of the LRU list under the same lock as
                    // the lookup; the returned array is the cached array itself, not a copy.
                    if (_pages.TryGetValue(key, out var entry))
                    {
                        if (entry.LruNode != null)
                        {
                            _lruOrder.Remove(entry.LruNode);
                            _lruOrder.AddFirst(entry.LruNode);
                        }
                        pageData = entry.Data;
                        return true;
                    }
                }
                pageData = null;
                return false;
            }

            public void PutPage(string virtualPath, long pageStart, long versionStamp, byte[] data)
            {
                string key = MakeKey(virtualPath, pageStart, versionStamp);
                lock (_lock)
                {
                    // A page already stored under the same key is kept and the new data is
                    // ignored, so its size is never counted twice.
                    if (_pages.ContainsKey(key)) return;

                    // Evicts from the least recently used end until the new page fits or the list
                    // is empty. Example: with a 256 MB limit, 255 MB in use and a 4 MB page, pages
                    // are removed until at least 3 MB is freed. A page larger than the whole limit
                    // empties the cache and is then stored anyway.
                    while (_currentSizeBytes + data.Length > _maxCacheSizeBytes && _lruOrder.Last != null)
                    {
                        string oldestKey = _lruOrder.Last.Value;
                        _lruOrder.RemoveLast();
                        // The guard keeps the size total unchanged if a listed key has no entry.
                        if (_pages.TryGetValue(oldestKey, out var oldEntry))
                        {
                            _currentSizeBytes -= oldEntry.Data.Length;
                            _pages.Remove(oldestKey);
                        }
                    }

                    // The new page goes to the front as the most recently used.
                    var node = _lruOrder.AddFirst(key);
                    _pages[key] = new PageEntry { Data = data, LruNode = node };
                    _currentSizeBytes += data.Length;
                }
            }

            public void InvalidateFile(string virtualPath)
            {
                lock (_lock)
                {
                    // The trailing "|" keeps "/a.txt" from matching pages of "/a.txt.bak"; the
                    // match is ordinal and therefore case-sensitive.
                    string prefix = $"{virtualPath}|";
                    // Keys are copied into a list first because _pages cannot be changed while it
                    // is being enumerated.
                    var toRemove = _pages.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                    foreach (var key in toRemove)
                    {
                        if (_pages.TryGetValue(key, out var entry))
                        {
                            if (entry.LruNode != null) _lruOrder.Remove(entry.LruNode);
                            _currentSizeBytes -= entry.Data.Length;
                            _pages.Remove(key);
                        }
                    }
                }
            }

            /// <summary>
            /// Pages, LRU list and size total are reset together so that they stay consistent;
            /// in-flight download tasks are left as they are.
            /// </summary>
            public void Clear()
            {
                lock (_lock)
                {
                    _pages.Clear();
                    _lruOrder.Clear();
                    _currentSizeBytes = 0;
                }
            }

            public Task<byte[]> GetOrAddInFlightDownload(
                string virtualPath, long pageStart, long versionStamp,
                Func<Task<byte[]>> factory)
            {
                string key = MakeKey(virtualPath, pageStart, versionStamp);
                // Concurrent callers with the same key get the single stored Task;
                // ConcurrentDictionary may run the factory more than once under a race, but only
                // one result is kept and handed to all callers.
                return _inFlightPageDownloads.GetOrAdd(key, _ => factory());
            }

            public void RemoveInFlightDownload(string virtualPath, long pageStart, long versionStamp)
            {
                string key = MakeKey(virtualPath, pageStart, versionStamp);
                // After removal, a later call for the same key starts a new download; a missing
                // key is ignored.
                _inFlightPageDownloads.TryRemove(key, out _);
            }

            public long CurrentSizeBytes { get { lock (_lock) return _currentSizeBytes; } }
            public int PageCount { get { lock (_lock) return _pages.Count; } }
            /// <summary>
            /// Returns 0 instead of dividing when the limit is 0 or less; the ratio can go above 1
            /// after an oversized page has been stored.
            /// </summary>
            public double FillRatio { get { lock (_lock) return _maxCacheSizeBytes > 0 ? (double)_currentSizeBytes / _maxCacheSizeBytes : 0; } }
        }

        /// <summary>
        /// Заглушка IProgressReporter для Octodiff при последовательном применении дельты.
        /// </summary>
        private class NullProgressReporter : IProgressReporter
        {
            public void ReportProgress(string operation, long currentPosition, long total) { }
        }

        private class FileMetadataDto
        {
            /// <summary>
            /// Id is kept as a string; FileId below gives null when it is empty or not a valid
            /// Guid.
            /// </summary>
            public string Id { get; set; } = string.Empty; // API может возвращать Id
            public string Name { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
            public long Size { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime LastModifiedAt { get; set; }
            public string Extension { get; set; } = string.Empty;
            public FileAttributes Attributes { get; set; }
            public bool IsDirectory { get; set; }
            public bool IsLocked { get; set; }
            public string? LockedBy { get; set; }
            public int CurrentVersion { get; set; }
            public string? MimeType { get; set; }
            public int? SubfoldersCount { get; set; }
            public int? FilesCount { get; set; }
            
            // Свойства для совместимости с VirtualFileInfo
            public string VirtualPath => Path;
            public Guid? FileId => Guid.TryParse(Id, out var guid) ? guid : null;
            public DateTime CreationTime => CreatedAt;
            public DateTime LastWriteTime => LastModifiedAt;
            /// <summary>
            /// The DTO has no separate access time, so LastAccessTime repeats LastModifiedAt.
            /// </summary>
            public DateTime LastAccessTime => LastModifiedAt;
            public Guid? ProjectId { get; set; }
            public List<FileMetadataVersionDto>? Versions { get; set; }
            /// <summary>
            /// A positive CurrentVersion takes precedence; otherwise the highest VersionNumber in
            /// Versions is used, or null when the list is null or empty. Example: CurrentVersion 0
            /// with versions 1, 3 and 2 gives 3.
            /// </summary>
            public int? Version => CurrentVersion > 0 ? CurrentVersion : (Versions?.Any() == true ? Versions.Max(v => v.VersionNumber) : null);
            public bool IsCached { get; set; }
        }

        private class FileMetadataVersionDto
        {
            public int VersionNumber { get; set; }
        }

        private class DirectoryTreeDto
        {
            /// <summary>
            /// Items, Files and Folders are all nullable, so any of them may be missing from a
            /// given response.
            /// </summary>
            public List<FileMetadataDto>? Items { get; set; }
            public List<FileMetadataDto>? Files { get; set; }
            public List<FileMetadataDto>? Folders { get; set; }
            public string Path { get; set; } = string.Empty;
        }

        private class MoveFileRequestDto
        {
            public string SourcePath { get; set; } = string.Empty;
            public string DestinationPath { get; set; } = string.Empty;
            public bool ReplaceExisting { get; set; }
            public string? MoveReason { get; set; }
            public bool ForceMove { get; set; }
        }

        private class StreamUploadResponseDto
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public Guid FileId { get; set; }
            public long BytesWritten { get; set; }
            public string FileHash { get; set; } = string.Empty;
            public int NewVersionNumber { get; set; }
            public long NewFileSize { get; set; }
            public double UploadSpeedBytesPerSecond { get; set; }
            public long UploadDurationMs { get; set; }
        }

        private class LockFileRequestDto
        {
            public string Path { get; set; } = string.Empty;
            public string? MachineName { get; set; }
        }

        private class LockFileResponseDto
        {
            public Guid LockId { get; set; }
        }

        private class UnlockFileRequestDto
        {
            public Guid LockId { get; set; }
            public string Path { get; set; } = string.Empty;
        }

        private class FileLockInfoDto
        {
            public Guid LockId { get; set; }
            public string VirtualPath { get; set; } = string.Empty;
            public string LockedByUser { get; set; } = string.Empty;
            public string MachineName { get; set; } = string.Empty;
            public DateTime LockedAt { get; set; }
        }

        private class CreateFileRequestDto
        {
            public string VirtualPath { get; set; } = string.Empty;
            public FileAttributes Attributes { get; set; }
            public bool IsDirectory { get; set; }
        }
        
        #region Permissions Management
        
        /// <summary>
        /// Получает права доступа к файлу через API
        /// </summary>
        public async Task<List<FilePermissionClientDto>?> GetFilePermissionsAsync(Guid fileId)
        {
            try
            {
                // A relative URL, so it resolves against the HttpClient's BaseAddress, unlike the
                // upload, which builds its URL from _vfsApiBaseUrl.
                var url = $"api/v1/vfs/permissions/{fileId}";
                var response = await _httpClient.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var permissions = System.Text.Json.JsonSerializer.Deserialize<List<FilePermissionClientDto>>(
                        json,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    );
                    // Null comes back for a non-success status or any exception, and Deserialize
                    // also gives null for a JSON body of null.
                    return permissions;
                }
                
                _logger?.LogWarning("GetFilePermissions: сервер вернул {StatusCode} для файла {FileId}", response.StatusCode, fileId);
                return null;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Ошибка при получении разрешений файла {FileId}", fileId);
                return null;
            }
        }
        
        /// <summary>
        /// Предоставляет разрешение на файл
        /// </summary>
        public async Task<bool> GrantPermissionAsync(
            Guid fileId, 
            long? targetUserId, 
            int? targetRoleId, 
            string permissionType, 
            string? comment = null)
        {
            try
            {
                // The anonymous object is serialized with default options, so member names are
                // written exactly as spelled here and null targets are written as JSON null.
                var request = new
                {
                    fileId,
                    targetUserId,
                    targetRoleId,
                    permissionType,
                    comment
                };
                
                var json = System.Text.Json.JsonSerializer.Serialize(request);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PostAsync("api/v1/vfs/permissions/grant", content);

                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning("GrantPermission: сервер вернул {StatusCode} для файла {FileId}", response.StatusCode, fileId);
                }

                // Returns false for any non-success status or exception; the status code is only
                // logged, never returned.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Ошибка при предоставлении разрешения на файл {FileId}", fileId);
                return false;
            }
        }
        
        /// <summary>
        /// Отзывает разрешение на файл
        /// </summary>
        public async Task<bool> RevokePermissionAsync(
            Guid fileId, 
            long? targetUserId, 
            int? targetRoleId, 
            string? permissionType = null)
        {
            try
            {
                // Same shape as the grant request but without a comment; a null permissionType is
                // sent as JSON null.
                var request = new
                {
                    fileId,
                    targetUserId,
                    targetRoleId,
                    permissionType
                };
                
                var json = System.Text.Json.JsonSerializer.Serialize(request);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PostAsync("api/v1/vfs/permissions/revoke", content);

                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning("RevokePermission: сервер вернул {StatusCode} для файла {FileId}", response.StatusCode, fileId);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Ошибка при отзыве разрешения на файл {FileId}", fileId);
                return false;
            }
        }
        
        #endregion

        /// <summary>Ключи кэша знаний: <c>path</c> или <c>path:remoteProjectId</c>. Обновляет пути при переименовании (в т.ч. папки — префикс).</summary>
        internal static string NormalizeKnownKeyPath<TValue>(string key) => NormalizeVirtualPathForKnownId(key);

        internal static bool KnownIdKeyMatches<TValue>(string key, string pathNorm, bool prefix)
        {
            // Compares the key's normalized path with pathNorm regardless of case; when prefix is
            // set, it also matches anything below that folder.
            string a = NormalizeKnownKeyPath<TValue>(key);
            if (string.Equals(a, pathNorm, StringComparison.OrdinalIgnoreCase)) return true;
            if (!prefix) return false;
            // A trailing slash is added before the prefix test, so "/docs" matches "/docs/a.txt"
            // but not "/docs2/a.txt".
            string b = pathNorm.EndsWith('/') ? pathNorm : pathNorm + "/";
            return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rewrites a key after a rename. Example: oldP "/docs", newP "/archive" and a key path
        /// "/docs/sub/a.txt" give "/archive/sub/a.txt", and an exact match gives newP. The
        /// normalized key is expected to equal oldP or start with it, because only the part after
        /// oldP.Length is kept.
        /// </summary>
        internal static string RebindKnownIdKey<TValue>(string key, string oldP, string newP)
        {
            string a = NormalizeKnownKeyPath<TValue>(key);
            string nNew = string.Equals(a, oldP, StringComparison.OrdinalIgnoreCase)
                ? newP
                : newP + a.Substring(oldP.Length);
            // If the original key contained any backslash, every forward slash in the result is
            // turned into a backslash.
            if (key.IndexOf('\\') >= 0) return nNew.Replace('/', '\\');
            return nNew;
        }

        internal static bool KnownIdPathMatches(string pathPart, string pathNorm, bool prefix)
        {
            // Same rule as KnownIdKeyMatches, applied to a bare path part instead of a full key.
            string a = NormalizeVirtualPathForKnownId(pathPart);
            if (string.Equals(a, pathNorm, StringComparison.OrdinalIgnoreCase)) return true;
            if (!prefix) return false;
            string b = pathNorm.EndsWith('/') ? pathNorm : pathNorm + "/";
            return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        internal static string NormalizeVirtualPath(string p)
        {
            // Blank input gives an empty string; otherwise backslashes become forward slashes and
            // a leading slash is added when missing.
            if (string.IsNullOrWhiteSpace(p)) return string.Empty;
            string s = p.Trim().Replace('\\', '/');
            // Examples: " docs\\a.txt " gives "/docs/a.txt"; a path that already starts with "/"
            // is returned unchanged, so "/docs/" keeps its trailing slash and "//x" keeps both
            // slashes.
            if (!s.StartsWith('/')) return "/" + s.TrimStart('/');
            return s;
        }
    }
}
