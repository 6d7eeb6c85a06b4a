/*
 * Reads byte ranges of virtual files and uploads delta patches to the VFS API. ReadFileAsync looks
 * up file metadata first, then sends files no larger than a configured size threshold to the
 * cacheable read path and larger ones to a range read that also receives the last write time.
 * Failures are reported through OnFileOperationCompleted and then either rethrown or turned into
 * an empty array, depending on the exception type. Path-to-id lookup falls back to the shared
 * _knownFileIdsByPath map, and patch upload turns quota-like HTTP statuses into
 * VfsStorageLimitException.
 */
using System;
using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using Velopack.Sources;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Обработчик файловой системы для VFS операций
    /// </summary>
    public partial class FileSystemHandler : IFileSystemHandler
    {
        /// <summary>
        /// Статус операции применения pending-роста. Семантика соответствует
        /// контракту <see cref="IFileSystemHandler.ApplyPendingGrowAsync"/>.
        /// </summary>
        private enum PendingGrowResult
        {
            /// <summary>RequestedSize == -1 (нет resize) или RequestedSize == currentSize (no-op) — caller продолжает write.</summary>
            NoOp,

            /// <summary>RequestedSize &gt; currentSize, успешный grow + optimistic local apply + schedule flush.</summary>
            Grew,

            /// <summary>RequestedSize &gt; currentSize, но grow выкинул VfsStorageLimitException (HTTP 507 InsufficientQuota). Caller OffsetWriteAsync делает return -EIO без записи байтов.</summary>
            Overflow,

            /// <summary>RequestedSize &lt; currentSize — caller (SysWriteAsync wrapper) конвертирует в truncate_drop и кладёт fufh.ResizeTo=RequestedSize.</summary>
            TruncateDrop
        }

        /// <summary>
        /// Prefers the FileId from file metadata and falls back to _knownFileIdsByPath in two
        /// cases: when the metadata has no id, and when the metadata lookup throws. Every exception
        /// is swallowed, so callers only ever see an id or null.
        /// </summary>
        private async Task<Guid?> GetFileIdFromPathAsync(string virtualPath)
        {
            try
            {
                var fileInfo = await GetFileInfoAsync(virtualPath);
                if (fileInfo != null && fileInfo.FileId.HasValue)
                {
                    return fileInfo.FileId;
                }

                // Reached when metadata is missing or has no FileId, so a locally recorded id can
                // still answer.
                if (TryGetPathKeyed<Guid>(_knownFileIdsByPath, virtualPath, out var knownFileId))
                {
                    _logger.LogDebug("GetFileIdFromPathAsync: fallback _knownFileIdsByPath для {Path} → {FileId}", virtualPath, knownFileId);
                    return knownFileId;
                }

                return null;
            }
            catch
            {
                if (TryGetPathKeyed<Guid>(_knownFileIdsByPath, virtualPath, out var fallbackFileId))
                {
                    return fallbackFileId;
                }

                return null;
            }
        }

        /// <summary>
        /// Adds item counts and byte sizes across the L1 memory, L2 local and L3 network tiers. For
        /// example, 10, 5 and 2 items give 17. Any failure is logged and yields (0, 0) rather than
        /// an exception.
        /// </summary>
        private async Task<(int ItemCount, long SizeBytes)> GetCacheTotalsAsync()
        {
            try
            {
                var statistics = await _cacheService.GetCacheStatisticsAsync(default);
                int itemCount = statistics.L1Memory.ItemCount + statistics.L2Local.ItemCount + statistics.L3Network.ItemCount;
                long sizeBytes = statistics.L1Memory.SizeBytes + statistics.L2Local.SizeBytes + statistics.L3Network.SizeBytes;
                return (itemCount, sizeBytes);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при получении статистики кэша");
                return (0, 0L);
            }
        }

        public async Task<byte[]> ReadFileAsync(string virtualPath, long offset, int length)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.LogTrace("FileSystemHandler: ReadFile для {VirtualPath}, offset: {Offset}, length: {Length}", virtualPath, offset, length);

                var fileInfo = await GetFileInfoAsync(virtualPath);
                // Missing metadata counts as size 0, which is at or below any non-negative
                // threshold, so such reads take the cacheable path.
                long fileSize = fileInfo?.Size ?? 0L;
                // The default of 262144000 bytes is 250 MiB. Because the comparison is <=, a file
                // of exactly that size is still cacheable, while a 300 MiB file goes to the range
                // read.
                long largeFileThreshold = _configuration.GetValue<long>("VFS:Cache:LargeFileSizeThreshold", 262144000L);

                if (fileSize <= largeFileThreshold)
                {
                    return await ReadCacheableFileAsync(virtualPath, offset, length, fileSize, stopwatch);
                }

                // Ticks are 0 when there is no metadata. The value is passed to the range read
                // together with the size.
                long lastWriteTicks = fileInfo != null ? fileInfo.LastWriteTime.Ticks : 0L;
                return await ReadUncacheableFileRangeAsync(virtualPath, offset, length, fileSize, lastWriteTicks, stopwatch);
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogWarning("FileSystemHandler: Файл не найден физически {VirtualPath}: {Message} - инвалидируем кэш метаданных", virtualPath, ex.Message);
                // Invalidation runs as an unawaited background task, so the rethrow below is not
                // delayed by cache work.
                _ = Task.Run(() => InvalidateMetadataCache(virtualPath));
                OnFileOperationCompleted(FileOperationType.Read, virtualPath, false, stopwatch.Elapsed, ex, null);
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                // A missing directory is reported as a failed read but yields an empty array
                // instead of an exception. Access denial below is handled the same way.
                _logger.LogDebug("FileSystemHandler: Директория не найдена для {VirtualPath}: {Message}", virtualPath, ex.Message);
                OnFileOperationCompleted(FileOperationType.Read, virtualPath, false, stopwatch.Elapsed, ex, null);
                return Array.Empty<byte>();
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning("FileSystemHandler: Нет прав доступа к {VirtualPath}: {Message}", virtualPath, ex.Message);
                OnFileOperationCompleted(FileOperationType.Read, virtualPath, false, stopwatch.Elapsed, ex, null);
                return Array.Empty<byte>();
            }
            catch (IOException ex)
            {
                _logger.LogWarning("FileSystemHandler: Ошибка I/O для {VirtualPath}: {Message}", virtualPath, ex.Message);
                OnFileOperationCompleted(FileOperationType.Read, virtualPath, false, stopwatch.Elapsed, ex, null);
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns an empty array without calling OnFileOperationCompleted,
                // unlike every other handled case.
                _logger.LogDebug("FileSystemHandler: Операция чтения отменена для {VirtualPath}", virtualPath);
                return Array.Empty<byte>();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "FileSystemHandler: HTTP ошибка при чтении {VirtualPath}", virtualPath);
                OnFileOperationCompleted(FileOperationType.Read, virtualPath, false, stopwatch.Elapsed, ex, null);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FileSystemHandler: Неожиданная ошибка в ReadFile для {VirtualPath}", virtualPath);
                OnFileOperationCompleted(FileOperationType.Read, virtualPath, false, stopwatch.Elapsed, ex, null);
                throw;
            }
        }

        /// <summary>
        /// Posts a multipart form to upload-patch-stream. The form carries the path with
        /// backslashes turned into forward slashes, the base version the patch was built against,
        /// the patch bytes as a file part and a text description. Returns bytes written, the new
        /// version and a success flag.
        /// </summary>
        private async Task<(long BytesWritten, int NewVersion, bool Success)> SendPatchStreamingAsync(string virtualPath, int baseVersion, byte[] patchData, long newFileSize)
        {
            using var content = new MultipartFormDataContent();

            content.Add(new StringContent(virtualPath.Replace('\\', '/')), "path");
            content.Add(new StringContent(baseVersion.ToString()), "baseVersion");

            var patchContent = new ByteArrayContent(patchData);
            patchContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(patchContent, "patchFile", "patch.delta");
            content.Add(new StringContent($"Delta sync patch: {patchData.Length} bytes"), "changeDescription");

            _logger.LogDebug("🚀 SendPatchStreamingAsync: Отправляем {Size} байт патча через multipart/form-data для {Path}, версия: {Version}",
                patchData.Length, virtualPath, baseVersion);

            var response = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/upload-patch-stream", content);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("⚠️ SendPatchStreamingAsync: HTTP {StatusCode} для {Path}, baseVersion={Version}, body={Body}",
                    (int)response.StatusCode, virtualPath, baseVersion, body);

                int statusCode = (int)response.StatusCode;
                // Statuses 413, 429 and 507 become VfsStorageLimitException so callers can tell a
                // storage limit apart from an ordinary failure. Any other non-success status
                // returns (0, 0, false) after the body is logged.
                if (statusCode is 413 or 429 or 507)
                {
                    throw VfsStorageLimitException.FromHttp(statusCode, body);
                }

                return (0L, 0, false);
            }

            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<StreamUploadResponseDto>(json, GetJsonReadOptions());

            // Missing response fields default to 0, and success requires both a parsed body and
            // Success set to true.
            long bytesWritten = result?.BytesWritten ?? 0L;
            int newVersion = result?.NewVersionNumber ?? 0;
            bool success = result != null && result.Success;

            _logger.LogDebug("✅ SendPatchStreamingAsync: Патч для {Path}: Success={Success}, записано={BytesWritten} байт, новая версия={NewVersion}",
                virtualPath, success, bytesWritten, newVersion);

            // Savings are measured against the new file size. A 1,000-byte patch for a 10,000-byte
            // file gives (1 - 0.1) * 100 = 90%. A zero file size reports 0% and avoids division by
            // zero.
            double savingsPercent = newFileSize > 0L ? (1d - (double)patchData.Length / newFileSize) * 100d : 0d;
            _debugConsoleService.AddMessage(DebugMessageCategory.DeltaSync,
                $"{Path.GetFileName(virtualPath)}, патч {patchData.Length:N0}б / файл {newFileSize:N0}б, экономия {savingsPercent:F0}%");

            return (bytesWritten, newVersion, success);
        }
    }
}
