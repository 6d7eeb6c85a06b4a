/*
 * Talks to the VFS HTTP API for delete, move and lock operations and keeps the handler's local
 * per-path state in step with the server. Delete and Move send one mutating request, map expected
 * failure statuses to false, and on success drop cache entries for the path, its parent listing
 * and, for folders, every path under the prefix, then raise OnFileOperationCompleted.
 * RebindPathState re-keys every path-keyed dictionary from an old path to a new one, covering
 * descendants when a folder is renamed. The lock, unlock, heartbeat and lock-info methods wrap the
 * server's lock endpoints, and successful lock and unlock calls refresh the parent folder listing
 * so the new lock state shows. The helpers at the end copy into, grow or spill the in-memory
 * whole-file pending snapshot used while chunks are written.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Diagnostics;
using System.Windows;
using DiffPlex;
using Microsoft.Extensions.Caching.Memory;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Обработчик файловых операций для VFS
    /// </summary>
    public partial class FileSystemHandler : IFileSystemHandler
    {
        /// <summary>Удаление по VFS-пути (query <c>path</c> + <c>recursive=true</c> для каталога).</summary>
        public async Task<bool> DeleteAsync(string virtualPath, bool recursive = false)
        {
            // Elapsed time is reported through OnFileOperationCompleted on both the success path
            // and the exception path; the early false returns below report no event at all.
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                _logger.LogTrace("FileSystemHandler: Delete для {VirtualPath}, recursive: {Recursive}", virtualPath, recursive);

                // The root guard runs on the raw path, before normalization, and refuses without
                // sending any request or raising a completion event.
                if (IsRootLevelPath(virtualPath))
                {
                    _logger.LogWarning("🚫 FileSystemHandler: Попытка удалить корневую папку проекта заблокирована: {VirtualPath}", virtualPath);
                    return false;
                }

                // Нормализуем путь
                var normalizedPath = virtualPath?.Replace('\\', '/');
                // Example: "dir\sub\a.txt" becomes "/dir/sub/a.txt"; an already rooted path only
                // has its separators swapped, and a null or blank value is left unchanged, so the
                // original argument is used everywhere below.
                if (!string.IsNullOrWhiteSpace(normalizedPath) && !normalizedPath.StartsWith('/'))
                {
                    normalizedPath = '/' + normalizedPath;
                }

                // Получаем fileId из пути для дальнейшей инвалидации кэша
                var fileId = await GetFileIdFromPathAsync(normalizedPath ?? virtualPath);

                // The whole path travels as one escaped query value, so "/a b/c.txt" is sent as
                // path=%2Fa%20b%2Fc.txt; recursive=true is appended only for a folder delete.
                var safePath = Uri.EscapeDataString(normalizedPath ?? virtualPath);
                var deleteUrl = $"{_vfsApiBaseUrl}/delete?path={safePath}";
                if (recursive)
                {
                    deleteUrl += "&recursive=true";
                }

                var deleteResponse = await _httpClient.DeleteAsync(deleteUrl);
                
                // Обработка статусов
                if (deleteResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    // Not-found, forbidden and conflict responses all return false without
                    // forgetting ids, clearing write state, invalidating caches or raising the
                    // completion event.
                    _logger.LogTrace("FileSystemHandler: Файл для удаления не найден {VirtualPath}", virtualPath);

                    return false;
                }
                
                if (deleteResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    _logger.LogWarning("FileSystemHandler: Нет прав на удаление {VirtualPath} (403 Forbidden)", virtualPath);
                    return false;
                }

                if (deleteResponse.StatusCode == HttpStatusCode.Conflict)
                {
                    // The conflict body is read only so the server's explanation ends up in the
                    // log.
                    var errorContent = await deleteResponse.Content.ReadAsStringAsync();
                    _logger.LogWarning("FileSystemHandler: Конфликт при удалении {VirtualPath}: {Error}", virtualPath, errorContent);
                    return false;
                }

                // Any other non-success status throws here, so the catch block reports a failed
                // Delete under the caller's original, unnormalized path.
                deleteResponse.EnsureSuccessStatusCode();

                // Забываем известные FileId удалённого пути (для папки — всех путей под ней).
                if (recursive)
                {
                    ForgetKnownFileIdsUnderPrefix(normalizedPath ?? virtualPath);
                }
                else
                {
                    ForgetKnownFileId(normalizedPath ?? virtualPath);
                }

                // Per-path write state follows the same split as the known ids: prefix-wide for a
                // folder delete, exact path only for a single file.
                if (recursive)
                {
                    ClearPathWriteStateUnderPrefix(normalizedPath ?? virtualPath);
                }
                else
                {
                    ClearPathWriteState(normalizedPath ?? virtualPath);
                }

                // Инвалидируем кэш, связанный с удаленным файлом (файл и метаданные).
                if (fileId.HasValue)
                {
                    // Uses the id looked up before the delete request; when that lookup returned
                    // null this step is skipped and only the parent and prefix invalidation below
                    // run.
                    await _cacheService.InvalidateFileAndMetadataAsync(fileId.Value, normalizedPath ?? virtualPath);
                    _logger.LogTrace("FileSystemHandler: Кэш файла и метаданных инвалидирован для удаленного файла {FileId}", fileId);
                }
                
                // Также инвалидируем кэш родительской директории.
                await InvalidateParentDirectoryCacheAsync(normalizedPath ?? virtualPath);

                // При удалении папки сбрасываем метаданные и содержимое каталогов по её префиксу.
                if (recursive)
                {
                    await _cacheService.InvalidateFolderPathPrefixesAsync([normalizedPath ?? virtualPath]);
                    _logger.LogDebug("FileSystemHandler: prefix metadata+dircontents удалённой папки инвалидирован: {Path}", normalizedPath ?? virtualPath);
                }

                // Сообщаем о завершении операции с информацией о режиме удаления
                OnFileOperationCompleted(FileOperationType.Delete, normalizedPath ?? virtualPath, true, stopwatch.Elapsed, null, recursive ? "Recursive" : "Single");
                
                _logger.LogTrace("FileSystemHandler: Delete успешно выполнен для {VirtualPath}", normalizedPath ?? virtualPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FileSystemHandler: Ошибка в Delete для {VirtualPath}", virtualPath);
                // The failure event carries the unnormalized path and omits the Single/Recursive
                // detail that the success event includes.
                OnFileOperationCompleted(FileOperationType.Delete, virtualPath, false, stopwatch.Elapsed, ex);
                return false;
            }
        }

        /// <inheritdoc />
        public async Task<bool> MoveAsync(string sourcePath, string destinationPath, bool replaceExisting = false)
        {
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                _logger.LogTrace("FileSystemHandler: Move от {SourcePath} к {DestinationPath}, replace: {Replace}", sourcePath, destinationPath, replaceExisting);

                // 1) Получаем FileId перед операцией
                var sourceFileId = await GetFileIdFromPathAsync(sourcePath);
                // The destination id is looked up only when replaceExisting is set; otherwise it
                // stays null.
                var destinationFileId = replaceExisting ? await GetFileIdFromPathAsync(destinationPath) : null;

                // 2) Передаём на сервер пару путей, Id сервер определяет сам.
                var moveRequestData = new MoveFileRequestDto
                {
                    SourcePath = sourcePath,
                    DestinationPath = destinationPath,
                    ReplaceExisting = replaceExisting,
                    MoveReason = "File moved via FileSystemHandler",
                    ForceMove = false
                };

                // The body is serialized with the handler's shared JSON write options, with
                // ForceMove fixed to false and a constant MoveReason.
                using var moveContent = new StringContent(
                    JsonSerializer.Serialize(moveRequestData, GetJsonWriteOptions()),
                    Encoding.UTF8,
                    "application/json");

                var moveResponse = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/move", moveContent);

                // Only 404 returns false quietly; any other failure status throws at
                // EnsureSuccessStatusCode and the catch block reports a failed Move.
                if (moveResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogTrace("FileSystemHandler: Исходный файл для перемещения не найден {SourcePath}", sourcePath);
                    return false;
                }

                moveResponse.EnsureSuccessStatusCode();

                // 3) Инвалидируем метаданные и содержимое каталогов по префиксам исходного и нового пути.
                await _cacheService.InvalidateFolderPathPrefixesAsync([sourcePath, destinationPath]);
                _logger.LogDebug("FileSystemHandler: prefix metadata+dircontents инвалидированы для {SourcePath} и {DestPath} после Move", sourcePath, destinationPath);
                
                // Кэш родительских каталогов исходного и нового пути.
                await InvalidateParentDirectoryCacheAsync(sourcePath);
                // Both parents are refreshed because the entry leaves one folder listing and
                // appears in another; for a rename inside one folder the same parent is simply
                // invalidated twice.
                await InvalidateParentDirectoryCacheAsync(destinationPath);

                // Сообщаем о завершении операции
                OnFileOperationCompleted(FileOperationType.Move, sourcePath, true, stopwatch.Elapsed, null, $"To: {destinationPath}");
                
                _logger.LogTrace("FileSystemHandler: Move успешно выполнен от {SourcePath} к {DestinationPath}", sourcePath, destinationPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FileSystemHandler: Ошибка в Move от {SourcePath} к {DestinationPath}", sourcePath, destinationPath);
                // The completion event is keyed by the source path in both outcomes; the
                // destination appears only in the success detail text.
                OnFileOperationCompleted(FileOperationType.Move, sourcePath, false, stopwatch.Elapsed, ex);
                return false;
            }
        }

        /// <summary>
        /// Moves local per-path state from oldPath to newPath without any server call; blank input,
        /// or paths that are equal after normalization compared case-insensitively (a case-only
        /// rename), leave everything untouched.
        /// </summary>
        public void RebindPathState(string oldPath, string newPath, bool isDirectory)
        {
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            {
                return;
            }

            var oldNorm = NormalizeVirtualPathForKnownId(oldPath);
            var newNorm = NormalizeVirtualPathForKnownId(newPath);
            if (string.Equals(oldNorm, newNorm, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Состояние записи/чтения по старому пути переносим на новый путь;
            // при переименовании папки переносятся и все пути под ней.
            if (ContainsPathKeyed(_pendingFullFile, oldPath))
            {
                // The check uses the raw old path and only logs; the pending buffer is still moved
                // to the new path below.
                _logger.LogWarning("RebindPathState: на старом пути есть _pendingFullFile ({Old}) — возможен mid-Notify во время rename", oldNorm);
            }

            // Each dictionary is rebound by the same rule: stale entries at the destination are
            // dropped first, then the old entries are re-keyed, so lookups by the new path find
            // the state built under the old one.
            RebindHandlerDictionary(_pendingFullFile, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_deltaBaseByPath, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_truncatedPaths, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_expectedFileSizes, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_chunkedWriteSpillPaths, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_knownFileIdsByPath, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_partialDownloadTrackers, oldNorm, newNorm, isDirectory);
            RebindHandlerDictionary(_inFlightDownloadsByPath, oldNorm, newNorm, isDirectory);
            // In-flight uncacheable download keys carry extra segments after the path, so they
            // need their own rewrite instead of the plain prefix swap.
            RebindInFlightUncacheableDownloads(oldNorm, newNorm, isDirectory);

            // Paged range cache entries for both paths are discarded rather than moved; for a
            // folder the raw, unnormalized paths are invalidated as well.
            InvalidatePagedRangeCacheForFile(oldNorm);
            InvalidatePagedRangeCacheForFile(newNorm);
            if (isDirectory)
            {
                InvalidatePagedRangeCacheForFile(oldPath);
                InvalidatePagedRangeCacheForFile(newPath);
            }

            _logger.LogInformation("RebindPathState (FileSystemHandler): {Old} → {New}, isDirectory={IsDir}", oldNorm, newNorm, isDirectory);
        }

        /// <summary>
        /// Generic re-keying shared by all path-keyed dictionaries; matching is ordinal and
        /// case-insensitive, and for a folder a key counts as inside it only when the prefix is
        /// followed by '/', so renaming "/a" touches "/a/x" but not "/ab".
        /// </summary>
        private static void RebindHandlerDictionary<TValue>(
            ConcurrentDictionary<string, TValue> dict,
            string oldNorm,
            string newNorm,
            bool isDirectory)
        {
            // устаревшие записи на новом пути (и под ним для каталога)
            foreach (var key in dict.Keys.Where(k => string.Equals(k, newNorm, StringComparison.OrdinalIgnoreCase)
                         || (isDirectory && k.StartsWith(newNorm + "/", StringComparison.OrdinalIgnoreCase))).ToList())
            {
                // Clearing the destination first also removes entries such as "/b/y" that have no
                // counterpart under the old path, so no stale state survives at the new location.
                dict.TryRemove(key, out _);
            }

            // <old> → <new>, для каталога также <old>/sub… → <new>/sub…
            foreach (var key in dict.Keys.Where(k => string.Equals(k, oldNorm, StringComparison.OrdinalIgnoreCase)
                         || (isDirectory && k.StartsWith(oldNorm + "/", StringComparison.OrdinalIgnoreCase))).ToList())
            {
                // Only entries this call actually removed are re-inserted, so a key taken out
                // concurrently by another thread is skipped. Example: old "/a", new "/b", key
                // "/A/c.txt" becomes "/b/c.txt", the suffix keeping its original case.
                if (dict.TryRemove(key, out var value))
                {
                    var rewrittenKey = RewriteKey(key, oldNorm, newNorm);
                    // The indexer overwrites, so a value another writer stored under the new key
                    // in the meantime is replaced.
                    dict[rewrittenKey] = value;
                }
            }

            // The exact old key maps to the new path itself; a descendant keeps everything after
            // the old prefix's length appended to the new prefix.
            static string RewriteKey(string key, string oldPrefix, string newPrefix)
            {
                return string.Equals(key, oldPrefix, StringComparison.OrdinalIgnoreCase)
                    ? newPrefix
                    : newPrefix + key.Substring(oldPrefix.Length);
            }
        }

        /// <summary>
        /// Ключи вида <c>путь:часть:часть</c> — сравниваем и переписываем по нормализованному пути.
        /// </summary>
        private void RebindInFlightUncacheableDownloads(string oldNorm, string newNorm, bool isDirectory)
        {
            // Only the text before the first colon is treated as the path, normalized the same way
            // as the rebind targets; the two remaining segments are kept unchanged.
            foreach (var key in _inFlightUncacheableDownloads.Keys.Where(k =>
                     {
                         var path = NormalizeVirtualPathForKnownId(k.Split(':', 3, StringSplitOptions.None)[0]);
                         return string.Equals(path, newNorm, StringComparison.OrdinalIgnoreCase)
                             || (isDirectory && path.StartsWith(newNorm + "/", StringComparison.OrdinalIgnoreCase));
                     }).ToList())
            {
                // Stale entries at the destination are removed first, exactly as in the generic
                // rebind.
                _inFlightUncacheableDownloads.TryRemove(key, out _);
            }

            foreach (var key in _inFlightUncacheableDownloads.Keys.Where(k =>
                     {
                         var path = NormalizeVirtualPathForKnownId(k.Split(':', 3, StringSplitOptions.None)[0]);
                         return string.Equals(path, oldNorm, StringComparison.OrdinalIgnoreCase)
                             || (isDirectory && path.StartsWith(oldNorm + "/", StringComparison.OrdinalIgnoreCase));
                     }).ToList())
            {
                if (!_inFlightUncacheableDownloads.TryRemove(key, out var value))
                {
                    continue;
                }

                var parsed = key.Split(':', 3, StringSplitOptions.None);
                // A key without three segments has already been removed above and is not put back
                // under any path.
                if (parsed.Length < 3)
                {
                    continue;
                }

                var normalizedDiskPath = NormalizeVirtualPathForKnownId(parsed[0]);
                // Example: old "/a", new "/b", normalized segment "/a/sub/f.bin" gives
                // "/b/sub/f.bin", while the exact "/a" gives "/b".
                var rewrittenNorm = string.Equals(normalizedDiskPath, oldNorm, StringComparison.OrdinalIgnoreCase)
                    ? newNorm
                    : newNorm + normalizedDiskPath.Substring(oldNorm.Length);

                // If the stored segment used backslashes, the rewritten path is converted back to
                // backslashes so the key keeps the separator style of the original key.
                if (parsed[0].IndexOf('\\', StringComparison.Ordinal) >= 0)
                {
                    rewrittenNorm = rewrittenNorm.Replace('/', '\\');
                }

                // The two trailing segments are copied verbatim after the rewritten path.
                var rewrittenKey = $"{rewrittenNorm}:{parsed[1]}:{parsed[2]}";
                _inFlightUncacheableDownloads[rewrittenKey] = value;
            }
        }

        /// <summary>
        /// После переименования корня проекта кэши могут хранить ответы API по старому VFS-пути;
        /// повторное открытие без сброса кэша отдаёт устаревшие данные.
        /// </summary>
        public async Task InvalidateCachesAfterProjectRootRenameAsync(string? oldRootVirtualPath, string? newRootVirtualPath)
        {
            var oldPath = NormalizeVirtualPathForKnownId(oldRootVirtualPath);
            var newPath = NormalizeVirtualPathForKnownId(newRootVirtualPath);
            // If either path normalizes to null or empty the call only logs and returns; paths
            // equal case-insensitively are skipped without logging.
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath))
            {
                _logger.LogTrace(
                    "InvalidateCachesAfterProjectRootRenameAsync: пропуск — пустой old или new путь");
                return;
            }

            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // Folder-prefix caches of both roots and both parent listings are dropped, while
                // known file ids are forgotten only under the old root.
                await _cacheService.InvalidateFolderPathPrefixesAsync(new[] { oldPath, newPath });
                await InvalidateParentDirectoryCacheAsync(oldPath);
                await InvalidateParentDirectoryCacheAsync(newPath);
                ForgetKnownFileIdsUnderPrefix(oldPath);

                _logger.LogDebug(
                    "Кэш VFS сброшен после переименования корня проекта: {Old} → {New}",
                    oldPath,
                    newPath);
            }
            catch (Exception ex)
            {
                // Failures are logged as a warning and not rethrown, so a step that throws leaves
                // the later steps undone without failing the caller.
                _logger.LogWarning(ex,
                    "Не удалось полностью сбросить кэш VFS после переименования корня {Old} → {New}",
                    oldPath, newPath);
            }
        }

        /// <inheritdoc />
        public async Task<LockFileResult> LockFileAsync(string virtualPath)
        {
            // Up to three attempts with a linear backoff of 200 ms after the first and 400 ms
            // after the second; a 409 conflict is final and is never retried.
            const int maxAttempts = 3;
            var attempt = 1;

            while (attempt <= maxAttempts)
            {
                try
                {
                    _logger.LogTrace("FileSystemHandler: LockFile для {VirtualPath} (попытка {Attempt}/{Max})", virtualPath, attempt, maxAttempts);

                    // The request carries the path and this machine's hostname, the same hostname
                    // that UnlockAllServerLocksForCurrentUserAsync sends.
                    var lockRequestData = new LockFileRequestDto
                    {
                        Path = virtualPath,
                        MachineName = _clientIdentityService.GetHostname()
                    };

                    using var lockContent = new StringContent(
                        JsonSerializer.Serialize(lockRequestData, GetJsonWriteOptions()),
                        Encoding.UTF8,
                        "application/json");

                    var lockResponse = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/lock", lockContent);

                    if (lockResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        _logger.LogTrace("FileSystemHandler: Файл уже заблокирован {VirtualPath}", virtualPath);
                        // Lock and unlock completion events report TimeSpan.Zero as their duration
                        // because no stopwatch is kept in these methods.
                        OnFileOperationCompleted(FileOperationType.Lock, virtualPath, false, TimeSpan.Zero, null, "Conflict 409");
                        return LockFileResult.Conflict();
                    }

                    // 5xx с сервера считаем transient и повторяем с небольшим backoff.
                    if ((int)lockResponse.StatusCode >= 500 && attempt < maxAttempts)
                    {
                        // On the last attempt a 5xx is not retried here; it falls through to
                        // EnsureSuccessStatusCode, whose exception lands in the final catch and
                        // yields TransientError.
                        _logger.LogWarning(
                            "FileSystemHandler: LockFile сервер вернул {Status}, retry {Attempt}/{Max} для {VirtualPath}",
                            (int)lockResponse.StatusCode, attempt, maxAttempts, virtualPath);
                        // This branch increments the counter itself and uses continue, skipping
                        // the shared increment at the end of the loop body.
                        await Task.Delay(200 * attempt);
                        attempt++;
                        continue;
                    }

                    // A non-409 4xx also throws here, and while attempts remain the exception
                    // filter below retries it like any other error.
                    lockResponse.EnsureSuccessStatusCode();

                    var lockResponseJson = await lockResponse.Content.ReadAsStringAsync();
                    var lockResponseDto = JsonSerializer.Deserialize<LockFileResponseDto>(lockResponseJson, GetJsonReadOptions());
                    
                    OnFileOperationCompleted(FileOperationType.Lock, virtualPath, true, TimeSpan.Zero, null, $"LockId: {lockResponseDto.LockId}");
                    _logger.LogTrace("FileSystemHandler: LockFile успешно выполнен для {VirtualPath}, LockId: {LockId}", virtualPath, lockResponseDto.LockId);

                    // The parent listing is invalidated only on success, after the success event
                    // and log entry.
                    await InvalidateParentDirectoryContentsAsync(virtualPath);

                    return LockFileResult.Success(lockResponseDto.LockId);
                }
                catch (Exception transientEx) when (attempt < maxAttempts)
                {
                    // The when filter lets this clause catch only before the last attempt; control
                    // then falls through to the increment after the try block, and on the last
                    // attempt the next clause handles the exception instead.
                    _logger.LogWarning(transientEx, "FileSystemHandler: transient-ошибка LockFile для {VirtualPath}, retry {Attempt}/{Max}", virtualPath, attempt, maxAttempts);
                    await Task.Delay(200 * attempt);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "FileSystemHandler: Ошибка в LockFile для {VirtualPath}", virtualPath);
                    OnFileOperationCompleted(FileOperationType.Lock, virtualPath, false, TimeSpan.Zero, ex);
                    return LockFileResult.TransientError();
                }

                attempt++;
            }

            // Fallback result once the counter passes maxAttempts without a returned outcome.
            OnFileOperationCompleted(FileOperationType.Lock, virtualPath, false, TimeSpan.Zero, null, "TransientError after retries");
            return LockFileResult.TransientError();
        }

        /// <summary>После Lock/Unlock инвалидируем содержимое родительского каталога, чтобы Explorer сразу
        /// видел обновлённое состояние блокировки.
        /// </summary>
        private async Task InvalidateParentDirectoryContentsAsync(string fileVirtualPath)
        {
            // Example: "/proj/a.txt" gives "\proj" from Path.GetDirectoryName on Windows, which is
            // turned back into "/proj"; a bare name such as "a.txt" has an empty parent and
            // nothing is invalidated.
            var norm = fileVirtualPath.Replace('\\', '/');
            var parent = Path.GetDirectoryName(norm);
            if (string.IsNullOrEmpty(parent))
            {
                return;
            }

            var parentVirtualPath = parent.Replace('\\', '/');

            try
            {
                // Errors are logged and swallowed, so a failed invalidation never turns a
                // completed lock or unlock into a failure.
                await _cacheService.InvalidateDirectoryContentsAsync(parentVirtualPath);
                _logger.LogDebug(
                    "FileSystemHandler: L2 dircontents инвалидирован для {ParentPath}",
                    parentVirtualPath);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e,
                    "FileSystemHandler: не удалось инвалидировать L2 dircontents для {ParentPath}",
                    parentVirtualPath);
            }
        }

        /// <inheritdoc />
        public async Task<bool> UnlockFileAsync(string virtualPath, Guid lockId)
        {
            try
            {
                _logger.LogTrace("FileSystemHandler: UnlockFile для {VirtualPath}, LockId: {LockId}", virtualPath, lockId);

                var unlockRequestData = new UnlockFileRequestDto
                {
                    Path = virtualPath,
                    LockId = lockId
                };

                using var unlockContent = new StringContent(
                    JsonSerializer.Serialize(unlockRequestData, GetJsonWriteOptions()),
                    Encoding.UTF8,
                    "application/json");

                var unlockResponse = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/unlock", unlockContent);

                // HTTP 400 = файл уже разблокирован — считаем успехом.
                if (unlockResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    // Every 400 response takes this path whatever its body says: the parent
                    // listing is still refreshed and a successful Unlock event is raised.
                    _logger.LogDebug(
                        "FileSystemHandler: UnlockFile — файл уже разблокирован (HTTP 400): {VirtualPath}, LockId: {LockId}",
                        virtualPath, lockId);
                    await InvalidateParentDirectoryContentsAsync(virtualPath);
                    OnFileOperationCompleted(FileOperationType.Unlock, virtualPath, true, TimeSpan.Zero, null, $"LockId: {lockId}, already unlocked");
                    return true;
                }

                // Other failure statuses throw and end in the catch block, which returns false.
                unlockResponse.EnsureSuccessStatusCode();

                OnFileOperationCompleted(FileOperationType.Unlock, virtualPath, true, TimeSpan.Zero, null, $"LockId: {lockId}");
                _logger.LogTrace("FileSystemHandler: UnlockFile успешно выполнен для {VirtualPath}", virtualPath);

                // On a normal unlock the listing is refreshed after the event, while the 400
                // branch refreshes it before the event.
                await InvalidateParentDirectoryContentsAsync(virtualPath);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FileSystemHandler: Ошибка в UnlockFile для {VirtualPath}", virtualPath);
                OnFileOperationCompleted(FileOperationType.Unlock, virtualPath, false, TimeSpan.Zero, ex);
                return false;
            }
        }

        /// <summary>
        /// Sends this machine's hostname to the unlock-all endpoint; the call is best-effort, so a
        /// failure status or an exception is only logged and the method completes normally.
        /// </summary>
        public async Task UnlockAllServerLocksForCurrentUserAsync()
        {
            try
            {
                var machineName = _clientIdentityService.GetHostname();
                using var unlockAllContent = new StringContent(
                    JsonSerializer.Serialize(new { MachineName = machineName }, GetJsonWriteOptions()),
                    Encoding.UTF8,
                    "application/json");

                var unlockAllResponse = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/unlock-all", unlockAllContent);
                if (!unlockAllResponse.IsSuccessStatusCode)
                {
                    _logger.LogWarning("FileSystemHandler: unlock-all вернул {Status}", (int)unlockAllResponse.StatusCode);
                    return;
                }

                _logger.LogInformation("FileSystemHandler: unlock-all выполнен для Machine={Machine}", machineName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "FileSystemHandler: ошибка unlock-all (best-effort)");
            }
        }

        /// <inheritdoc />
        public async Task<int> SendLockHeartbeatAsync(Guid lockId)
        {
            try
            {
                _logger.LogTrace("FileSystemHandler: SendLockHeartbeat для LockId: {LockId}", lockId);

                // The body holds only the lock id, and the anonymous type is serialized with the
                // handler's shared write options.
                var heartbeatRequestData = new { LockId = lockId };
                using var heartbeatContent = new StringContent(
                    JsonSerializer.Serialize(heartbeatRequestData, GetJsonWriteOptions()),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/lock-heartbeat", heartbeatContent);

                // The raw status code is returned whether or not it indicates success, so callers
                // can react to specific codes; -1 marks an exception, meaning no status was
                // obtained.
                var statusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogTrace("FileSystemHandler: Heartbeat успешно отправлен для LockId: {LockId}", lockId);
                }
                else
                {
                    _logger.LogWarning("FileSystemHandler: Heartbeat вернул {StatusCode} для LockId: {LockId}", statusCode, lockId);
                }

                return statusCode;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "FileSystemHandler: Ошибка heartbeat для LockId: {LockId}", lockId);
                return -1;
            }
        }

        /// <inheritdoc />
        public async Task<VirtualFileLockInfo> GetFileLockInfoAsync(string virtualPath)
        {
            try
            {
                _logger.LogTrace("FileSystemHandler: GetFileLockInfo для {VirtualPath}", virtualPath);

                // The path is escaped as one query value, the same way Delete builds its URL.
                var encodedPath = Uri.EscapeDataString(virtualPath);
                var requestUrl = $"{_vfsApiBaseUrl}/lock-info?path={encodedPath}";

                var response = await _httpClient.GetAsync(requestUrl);

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null; // Файл не заблокирован
                }

                // Other failure statuses throw and, like a deserialization failure, end in the
                // catch block with null, so a null result does not by itself mean the file is
                // unlocked.
                response.EnsureSuccessStatusCode();

                var responseJson = await response.Content.ReadAsStringAsync();
                var lockInfoDto = JsonSerializer.Deserialize<FileLockInfoDto>(responseJson, GetJsonReadOptions());

                // Maps the DTO field by field into the client-side lock model.
                return new VirtualFileLockInfo
                {
                    LockId = lockInfoDto!.LockId,
                    VirtualPath = lockInfoDto.VirtualPath,
                    LockedByUser = lockInfoDto.LockedByUser,
                    LockedAt = lockInfoDto.LockedAt,
                    MachineName = lockInfoDto.MachineName
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FileSystemHandler: Ошибка в GetFileLockInfo для {VirtualPath}", virtualPath);
                return null;
            }
        }

        /// <summary>
        /// Copies a chunk into the pending whole-file buffer, cutting it at the buffer's end
        /// instead of growing it. Example: a 10-byte buffer and a 6-byte chunk at offset 7 give
        /// take 3, so data[0..2] lands in bytes 7..9 and the rest is dropped. Empty arrays, a
        /// negative offset or an offset at or past the end copy nothing.
        /// </summary>
        private static void CopyChunkIntoPendingClamped(byte[] fullBuf, byte[] data, long offset)
        {
            if (fullBuf.Length == 0 || data.Length == 0)
            {
                return;
            }

            if (offset < 0 || offset >= fullBuf.Length)
            {
                return;
            }

            // The long-to-int cast is safe because the minimum never exceeds data.Length, which is
            // already an int.
            var take = (int)Math.Min(data.Length, fullBuf.Length - offset);
            if (take <= 0)
            {
                return;
            }

            // The (int)offset cast stays in range because offset is below fullBuf.Length at this
            // point.
            Array.Copy(data, 0, fullBuf, (int)offset, take);
        }

        /// <summary>
        /// Pending вырос свыше допустимого размера: префикс отправляется на сервер с <c>forClose: true</c>, локальный
        /// pending-снимок очищается, а сам чанк пишется обычным <see cref="WriteFileStreamingAsync"/>.
        /// Возвращается <c>data.Length</c> как подтверждение записи чанка.
        /// </summary>
        private async Task<int> SpillPendingPrefixThenChunkedWriteAsync(string virtualPath, byte[] prefix, byte[] data, long offset)
        {
            // 1) Префикс на сервер.
            var w0 = await WriteFileStreamingAsync(virtualPath, prefix, 0L, sendExpectedHash: true);
            // The prefix goes out at offset 0 with sendExpectedHash true before any local state is
            // cleared, so if that write throws the pending snapshot is still in place.
            _logger.LogInformation(
                "Overflow pending spill: prefix {Prefix:N0} @0 для {Path}, HTTP BytesWritten={HttpWritten:N0}",
                prefix.Length, virtualPath, w0);
            _debugConsoleService.AddMessage(
                DebugMessageCategory.FileUpload,
                $"{Path.GetFileName(virtualPath)}: overflow spill prefix={prefix.Length:N0} @0 → ChunkedWrite");

            // 2) Чистим локальный pending-snapshot.
            TryRemovePathKeyed(_pendingFullFile, virtualPath, out var pfp);
            // With the buffer entry gone, TryGrowPendingToFit returns NoOp for this key until a
            // new snapshot is stored.
            TryRemovePathKeyed(_expectedFileSizes, virtualPath, out var ets);
            TryRemovePathKeyed(_truncatedPaths, virtualPath, out _);

            // Маркер «был overflow» ставим до записи чанка
            _chunkedWriteSpillPaths[virtualPath] = 1;

            // 3) Сам чанк — обычный WriteFileStreamingAsync; caller'у возвращаем data.Length.
            var w1 = await WriteFileStreamingAsync(virtualPath, data, offset, sendExpectedHash: false);
            // The method returns data.Length regardless of the HTTP BytesWritten count w1, which
            // is only logged.
            _logger.LogInformation(
                "Overflow pending → ChunkedWrite: {Path} offset={Offset:N0} chunk={Chunk:N0}, HTTP BytesWritten={HttpWritten:N0}, returning Length={Length:N0}",
                virtualPath, offset, data.Length, w1, data.Length);

            // The file id is resolved after both writes; only when it resolves are the metadata
            // and file cache entries dropped, otherwise caches are left as they are.
            var fileId = await GetFileIdFromPathAsync(virtualPath);
            if (fileId.HasValue)
            {
                await _cacheService.InvalidateMetadataAsync(virtualPath);
                await _cacheService.InvalidateFileAsync(fileId.Value);
            }

            return data.Length;
        }

        /// <summary>
        /// Расширяет локальный pending-снимок файла, когда чанк пишется в конец или за конец снимка. <para/>
        /// Если offset за концом усечённого файла — <see cref="PendingGrowResult.TruncateDrop"/>; если итоговый размер
        /// превысит <c>MaxPendingFileSize</c> — <see cref="PendingGrowResult.Overflow"/>, и caller отправляет префикс на сервер
        /// и пишет чанк через <c>ChunkedWrite</c>.
        /// </summary>
        private PendingGrowResult TryGrowPendingToFit(string pendingKey, long offset, int chunkLength, bool isTruncated)
        {
            // NoOp covers empty chunks, a missing or empty snapshot, a negative offset and a chunk
            // that already fits inside the buffer; in all of these the buffer is not replaced.
            if (chunkLength <= 0)
            {
                return PendingGrowResult.NoOp;
            }

            if (!_pendingFullFile.TryGetValue(pendingKey, out var fullBuf) || fullBuf is null || fullBuf.Length == 0)
            {
                return PendingGrowResult.NoOp;
            }

            if (offset < 0 || offset + chunkLength <= fullBuf.Length)
            {
                return PendingGrowResult.NoOp;
            }

            var needed = offset + chunkLength;
            if (needed <= fullBuf.Length)
            {
                return PendingGrowResult.NoOp;
            }

            // Example with a 100-byte truncated snapshot: a chunk at offset 100 may still grow it,
            // but one at offset 120 would leave a 20-byte gap and is reported as TruncateDrop.
            if (isTruncated && offset > fullBuf.Length)
            {
                _logger.LogInformation(
                    "TryGrowPendingToFit: TruncateDrop {Path}: offset={Offset:N0} > Length={Len:N0}, needed={Needed:N0} — не растим, pending не меняем (документ 13 §6.4).",
                    pendingKey, offset, fullBuf.Length, needed);
                return PendingGrowResult.TruncateDrop;
            }

            // Checked after the truncate case, so a truncated file with a gap reports TruncateDrop
            // even when it would also exceed MaxPendingFileSize.
            if (needed > MaxPendingFileSize)
            {
                _logger.LogWarning(
                    "TryGrowPendingToFit: overflow pending {Path}: needed={Needed:N0} > MaxPendingFileSize={Max:N0}, чанк offset={Offset:N0} length={Chunk:N0} — spill префикса + ChunkedWrite (документ 13 §6.4).",
                    pendingKey, needed, MaxPendingFileSize, offset, chunkLength);
                return PendingGrowResult.Overflow;
            }

            // Growth copies the old bytes into a new array of exactly needed bytes; the tail stays
            // zero and the chunk itself is not copied here. Example: a 100-byte snapshot and a
            // 50-byte chunk at offset 100 give a 150-byte buffer.
            var expanded = new byte[needed];
            Array.Copy(fullBuf, 0, expanded, 0, fullBuf.Length);
            // The dictionary entry is replaced with the new array, so a caller still holding the
            // array it read before this call sees the old, shorter buffer.
            _pendingFullFile[pendingKey] = expanded;

            _logger.LogInformation(
                "TryGrowPendingToFit: расширили pending {Path}: {Old:N0} → {New:N0} (чанк @offset={Offset:N0})",
                pendingKey, fullBuf.Length, needed, offset);
            return PendingGrowResult.Grew;
        }
    }
}
