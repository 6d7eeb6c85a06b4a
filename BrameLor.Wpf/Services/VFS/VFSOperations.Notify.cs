using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fsp;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Реализация операций файловой системы Windows для VFS
    /// </summary>
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        #region File System Protocol Support

        /// <summary>
        /// Перепривязка L1 read-cache при Rename/Move: записи внутри удалённой
        /// директории удаляются, остальные ключи старого пути переносятся на новый.
        /// </summary>
        private void RebindReadCache(string oldPath, string newPath, bool isDirectory)
        {
            // 1. Полностью удалить записи ВНУТРИ удалённой директории
            var pathsToRemoveForDir = _readCache.Keys
                .Where(key => {
                    // Read-cache keys are treated as "path:suffix". A key with no colon, or with
                    // the colon first, gives a negative or zero index and is skipped in this step.
                    var colonIdx = key.IndexOf(':');
                    if (colonIdx <= 0) return false;
                    var keyPathPart = key[..colonIdx];
                    // isDirectory is forced to true here so that prefix matching is used. The
                    // equality test below then excludes the entry for oldPath itself, so only
                    // descendants are dropped. For example, with oldPath "\Docs", the key
                    // "\Docs\a.txt:0" is removed but "\Docs:0" survives into step 2.
                    return OpsPathMatches(keyPathPart, oldPath, isDirectory: true)
                        && !string.Equals(keyPathPart, oldPath,
                                          StringComparison.OrdinalIgnoreCase);
                })
                .ToList();
            // The key list was copied with ToList, so removing entries while looping does not
            // change the sequence being walked.
            foreach (var key in pathsToRemoveForDir)
            {
                // The byte counter is only lowered when this call actually removed a non-null
                // buffer. If another thread took the key first, TryRemove returns false and the
                // total is not lowered a second time.
                if (_readCache.TryRemove(key, out var data) && data != null)
                {
                    // The negated length keeps _readCacheTotalSize equal to the sum of the buffers
                    // still held. For a 4096-byte entry the counter drops by 4096.
                    Interlocked.Add(ref _readCacheTotalSize,
                                    -(long)data.Length);
                }
                // The access-time map is keyed the same way as _readCache, so the timestamp goes
                // with the data to keep both maps in line.
                _readCacheAccessTime.TryRemove(key, out _);
            }

            // 2. Remap оставшихся ключей (точный oldPath или вложенные в него)
            var keysToRemap = _readCache.Keys
                .Where(key => OpsPathMatches(
                           key.IndexOf(':') > 0 ? key[..key.IndexOf(':')] : key,
                           oldPath, isDirectory))
                .ToList();
            // Unlike step 1, a key without a colon is matched by its whole text, and the caller's
            // isDirectory decides whether only the exact path or also nested paths match. Nested
            // entries were removed in step 1, so in practice this remaps what is left at oldPath
            // itself.
            foreach (var key in keysToRemap)
            {
                // If the entry has vanished since the snapshot, it is skipped instead of being
                // re-added under the new key.
                if (!_readCache.TryRemove(key, out var data)) continue;
                // ts stays default(DateTime) when no access time was recorded. The next lines
                // treat that as "now" so the moved entry does not look like the oldest one.
                _readCacheAccessTime.TryRemove(key, out var ts);

                // RemapOpsPath is given the whole key, suffix included, so the part after the
                // colon is carried over to the new key.
                var newKey = RemapOpsPath(key, oldPath, newPath);
                // Only the key changes. The buffer object and its size stay the same, so
                // _readCacheTotalSize is not touched in this loop.
                _readCache[newKey] = data;
                _readCacheAccessTime[newKey] =
                    ts != default ? ts : DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Перепривязка ремапа Atomic Office Save (_officeAtomicRename).
        /// Учитываются обе стороны пары: и Source, и Target могут лежать внутри
        /// переименованной директории.
        /// </summary>
        private void RebindOfficeAtomicRename(string oldPath, string newPath,
                                              bool isDirectory)
        {
            // Записи, у которых Source уже лежит по новому пути, устарели — удалить.
            var keysToRemove = _officeAtomicRename.Keys
                .Where(sourcePath => OpsPathMatches(sourcePath, newPath,
                                                    isDirectory))
                .ToList();
            // Dropping pairs whose source already matches newPath first keeps them from clashing
            // with the remapped pairs written in the loop below.
            foreach (var key in keysToRemove)
            {
                _officeAtomicRename.TryRemove(key, out _);
            }

            // Записи, у Source или Target которых в oldPath — remap.
            foreach (var pair in _officeAtomicRename.ToArray())
            {
                // The pair comes from a ToArray snapshot, so removing and adding keys inside the
                // loop is allowed on the ConcurrentDictionary.
                var sourcePath = pair.Key;
                var targetPath = pair.Value;

                // Source and target are tested on their own because either side alone may sit at
                // or under oldPath, for example a source outside the renamed folder whose target
                // is inside it.
                bool sourceMatches = OpsPathMatches(sourcePath, oldPath, isDirectory);
                bool targetMatches = OpsPathMatches(targetPath, oldPath, isDirectory);
                // Pairs that touch neither side of the rename are left as they are.
                if (!sourceMatches && !targetMatches) continue;

                // Удаляем старое, добавляем новое через ремап.
                _officeAtomicRename.TryRemove(sourcePath, out _);

                // Only the side that matched is rewritten. The other side keeps its path
                // unchanged.
                var newSource = sourceMatches
                    ? RemapOpsPath(sourcePath, oldPath, newPath)
                    : sourcePath;
                // Same rule for the target. When both sides match, both are moved from under
                // oldPath to under newPath.
                var newTarget = targetMatches
                    ? RemapOpsPath(targetPath, oldPath, newPath)
                    : targetPath;
                // The indexer overwrites any pair already stored under newSource, so at most one
                // mapping per source path survives.
                _officeAtomicRename[newSource] = newTarget;
            }
        }

        /// <summary>
        /// Чистит кэши метаданных (L0 и security), ключёванные по старому и новому пути.
        /// Используется после Rename/Move.
        /// </summary>
        private void InvalidateOpsMetadataCachesForRebind(string oldPath, string newPath,
                                                          bool isDirectory)
        {
            // 1. _l0MetadataCache: точные пути, вложенные — если isDirectory.
            InvalidateL0MetadataCache(oldPath, isDirectory);
            // newPath is cleared as well as oldPath, because entries there, including "does not
            // exist" results, were cached before the rename made the path valid.
            InvalidateL0MetadataCache(newPath, isDirectory);

            // 2. _securityCache — ключ И по явному пути, И по пути+":SECURITY".
            var secKeysToRemove = _securityCache.Keys
                .Where(key => {
                    // Security entries may be keyed by a bare path or by path plus ":SECURITY".
                    // The suffix is stripped so that both forms are compared as paths. For
                    // example, "\A\f.txt:SECURITY" is checked as "\A\f.txt".
                    var baseKey = key.EndsWith(":SECURITY", StringComparison.Ordinal)
                        ? key[..^":SECURITY".Length] : key;
                    // An entry is removed when its path matches either the old or the new
                    // location, under the same directory/prefix rule as the L0 cache.
                    return OpsPathMatches(baseKey, oldPath, isDirectory)
                        || OpsPathMatches(baseKey, newPath, isDirectory);
                })
                .ToList();
            // Keys were collected with ToList first, so removing them does not change the sequence
            // being enumerated.
            foreach (var key in secKeysToRemove)
            {
                // The return value is ignored: if a key is already gone, there is nothing left to
                // remove.
                _securityCache.TryRemove(key, out _);
            }
        }

        /// <summary>Убирает из L0-кэша метаданных путь и, для папки, всё, что под ней.</summary>
        private void InvalidateL0MetadataCache(string path, bool isDirectory)
        {
            // ToList takes a snapshot before removal. With isDirectory true, "\A\b.txt" is removed
            // when path is "\A". With false, only the exact path is removed, as decided by
            // OpsPathMatches.
            foreach (var key in _l0MetadataCache.Keys.Where(key => OpsPathMatches(key, path, isDirectory)).ToList())
                _l0MetadataCache.TryRemove(key, out _);
        }

        #endregion

        /// <summary>
        /// Публичный метод для уведомления Windows Explorer через WinFsp
        /// </summary>
        public void NotifyFileCreated(string filePath, bool isDirectory, Guid? fileId = null)
        {
            // This outer try only covers the synchronous steps. The background tasks started below
            // catch and log their own failures, because their exceptions would not reach this
            // handler.
            try
            {
                // Incoming paths use '/' separators. They are turned into '\' form for WinFsp and
                // the L0 cache, and back into '/' form for the cache service.
                _logger.LogDebug("🔔 NotifyFileCreated from external source: {FilePath}, FileId={FileId}", filePath, fileId);
                // For example, "/Docs/a.txt" becomes "\Docs\a.txt", whose parent is "\Docs". For
                // "/a.txt" the parent is "\", and for the root "\" GetDirectoryName returns null,
                // so every parent step below is skipped.
                var windowsPath = filePath.Replace('/', '\\');
                var parentDir = Path.GetDirectoryName(windowsPath);

                // Серверная инвалидация кэша файла по FileId (file: -> stale:).
                if (fileId.HasValue)
                {
                    // The returned task is discarded, so this method neither waits for the
                    // server-side invalidation nor sees its result. With no cache service, the
                    // null-conditional makes this call do nothing.
                    _ = _cacheService?.InvalidateFileFromServerAsync(fileId.Value);
                    // This is logged as soon as the call is started, whether or not the
                    // invalidation has finished.
                    _logger.LogDebug("⚡ Cache server-invalidated (file:->stale:) FileId={FileId}", fileId.Value);
                }

                // L0 cache: файл с этим путём только создан, старые записи (позитивные/негативные) невалидны.
                InvalidateMetadataCache(windowsPath);
                // The parent's L0 entry is cleared too, because its cached metadata was read
                // before the new entry existed.
                if (!string.IsNullOrEmpty(parentDir))
                    InvalidateMetadataCache(parentDir);

                // Инвалидируем кэш содержимого родительской папки
                if (!string.IsNullOrEmpty(parentDir))
                {
                    // The cache service is keyed by '/' paths, so the parent is converted back:
                    // "\Docs" becomes "/Docs".
                    var parentVirtualPath = parentDir.Replace('\\', '/');
                    // The listing invalidation runs on the thread pool, so the caller returns
                    // without waiting for the cache service.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The listing is invalidated so that the next enumeration of the
                            // parent fetches a list that includes the new entry.
                            await _cacheService.InvalidateDirectoryContentsAsync(parentVirtualPath);
                            _logger.LogDebug("⚡ Parent directory contents cache invalidated: {ParentPath}", parentVirtualPath);
                        }
                        catch (Exception exx)
                        {
                            // A failure here is only logged. The L0 entries were already cleared
                            // on the calling thread.
                            _logger.LogWarning(exx, "⚠️ Ошибка при инвалидации кэша содержимого родительской папки: {ParentPath}", parentVirtualPath);
                        }
                    });
                }

                // 🚀 ОПТИМИЗИРОВАННАЯ РАЗГРУЗКА: Все уведомления выполняются асинхронно
                _ = Task.Run(() =>
                {
                    // Both Explorer notifications run in one background task, in order: first the
                    // entry itself, then its parent.
                    try
                    {
                        // Уведомляем о новом файле/папке
                        NotifyOfChange(Fsp.Interop.NotifyAction.Added, windowsPath, false);

                        // Дополнительно уведомляем родительскую папку об изменении
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            // Here the parent is reported with the directory-listing-changed flag
                            // set to true, since a child was added. The deleted case below does
                            // the same.
                            NotifyOfChange(Fsp.Interop.NotifyAction.Modified, parentDir, true);
                        }

                        // This message is logged after both NotifyOfChange calls have returned,
                        // while the cache tasks above may still be running.
                        _logger.LogInformation("✅ Explorer notified and cache invalidated for created file: {FilePath}", windowsPath);
                    }
                    catch (Exception exx)
                    {
                        // A failed notification is only logged. The cache invalidations above are
                        // queued separately and do not depend on it.
                        _logger.LogWarning(exx, "⚠️ Ошибка при отправке отложенного уведомления Explorer: {FilePath}", windowsPath);
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures in the synchronous part only, for example a null filePath on
                // the Replace call.
                _logger.LogWarning(ex, "⚠️ Не удалось уведомить Windows Explorer о создании файла: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Mirrors NotifyFileCreated, and also drops the FileId-to-path link and, for a folder,
        /// invalidates everything cached under its prefix.
        /// </summary>
        public void NotifyFileDeleted(string filePath, bool isDirectory, Guid? fileId = null)
        {
            // As in NotifyFileCreated, only the synchronous steps are covered by this try. Each
            // background task logs its own errors.
            try
            {
                // isDirectory decides whether the prefix invalidation of the deleted folder is
                // queued further down.
                _logger.LogDebug("NotifyFileDeleted: {FilePath}, isDir={IsDir}, FileId={FileId}", filePath, isDirectory, fileId);
                // For example, "/Docs/Old" becomes "\Docs\Old" with parent "\Docs". A root path
                // gives a null parent, and the parent steps are skipped.
                var windowsPath = filePath.Replace('/', '\\');
                var parentDir = Path.GetDirectoryName(windowsPath);

                // Серверная инвалидация кэша файла по FileId и удаление связи FileId → путь,
                // чтобы по FileId больше не находился устаревший путь.
                if (fileId.HasValue)
                {
                    // Fire-and-forget, like the other server invalidations in this file: the task
                    // is not awaited.
                    _ = _cacheService?.InvalidateFileFromServerAsync(fileId.Value);
                    // Removing the link means a later InvalidateFileCache for this FileId finds no
                    // path and skips the read-cache removal.
                    _fileIdToPath.TryRemove(fileId.Value, out _);
                    // The log line is written straight after both steps are started, without
                    // waiting for the server call.
                    _logger.LogDebug("Cache server-invalidated (file:->stale:) + fileIdToPath removed for deleted FileId={FileId}", fileId.Value);
                }
                // Only the exact path is cleared from L0 here. Entries below a deleted folder are
                // left to the cache service's prefix invalidation further down.
                InvalidateMetadataCache(windowsPath);             // L0 по точному пути
                // The parent's L0 entry is cleared because the metadata cached for it predates the
                // deletion.
                if (!string.IsNullOrEmpty(parentDir))
                    InvalidateMetadataCache(parentDir);

                // Инвалидируем кэш содержимого родительской папки (listing)
                if (!string.IsNullOrEmpty(parentDir))
                {
                    // "\Docs" goes back to "/Docs" to match the key form the cache service uses.
                    var parentVirtualPath = parentDir.Replace('\\', '/');
                    // Queued on the thread pool. The method does not wait for the parent listing
                    // to be invalidated.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Drops the parent's cached listing so the deleted entry no longer
                            // shows up when the folder is enumerated.
                            await _cacheService.InvalidateDirectoryContentsAsync(parentVirtualPath);
                            // Runs only after the awaited invalidation has finished without
                            // throwing.
                            _logger.LogDebug("Parent directory contents cache invalidated: {ParentPath}", parentVirtualPath);
                        }
                        catch (Exception ex)
                        {
                            // A failure here only leaves a stale listing in the cache. The L0
                            // entries were already cleared on the calling thread.
                            _logger.LogWarning(ex, "Ошибка при инвалидации кэша родительской папки: {ParentPath}", parentVirtualPath);
                        }
                    });
                }

                // For a folder, only the prefix call below reaches entries nested under it; the
                // parent-listing invalidation above does not.
                if (isDirectory)
                {
                    // For example, "\Docs\Old" becomes "/Docs/Old", which is used as the prefix
                    // covering "/Docs/Old/..." entries.
                    var deletedFolderVirtualPath = windowsPath.Replace('\\', '/');
                    // Runs on its own task, independent of the parent-listing task, so the two may
                    // finish in either order.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Удалённая папка: её metadata и все кэш-записи под её префиксом.
                            await _cacheService.InvalidateFolderPathPrefixesAsync(new[] { deletedFolderVirtualPath });
                            // Logged only after the prefix invalidation has completed.
                            _logger.LogDebug("Deleted folder prefix metadata+dircontents invalidated: {Path}", deletedFolderVirtualPath);
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and not rethrown, so other queued tasks are not
                            // affected.
                            _logger.LogWarning(ex, "Ошибка при prefix-инвалидации удалённой папки: {Path}", deletedFolderVirtualPath);
                        }
                    });
                }

                // Notify Windows Explorer about the deletion so it updates visible paths immediately
                _ = Task.Run(() =>
                {
                    // Removed for the entry, then Modified with the listing flag for the parent,
                    // both sent from one background task.
                    try
                    {
                        // The deleted entry is reported with the listing flag false. Only the
                        // parent notification below sets it.
                        NotifyOfChange(Fsp.Interop.NotifyAction.Removed, windowsPath, false);
                        // A root path has no parent, so only the Removed notification is sent.
                        if (!string.IsNullOrEmpty(parentDir))
                        {
                            // Same parent notification as in NotifyFileCreated: Modified, with the
                            // listing-changed flag true.
                            NotifyOfChange(Fsp.Interop.NotifyAction.Modified, parentDir, true);
                        }

                        // Reached only when both NotifyOfChange calls returned without throwing.
                        _logger.LogInformation("✅ Explorer notified and cache invalidated for deleted file: {FilePath}", windowsPath);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed, because no caller is waiting on this task.
                        _logger.LogWarning(ex, "⚠️ Ошибка при отправке отложенного уведомления Explorer: {FilePath}", windowsPath);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if the synchronous part throws; background tasks started before the
                // throw keep running.
                _logger.LogWarning(ex, "⚠️ Не удалось уведомить Windows Explorer об удалении файла: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Clears caches at both locations and tells Explorer about the rename as an
        /// old-name/new-name pair. The in-memory rebind helpers above are not called from here.
        /// </summary>
        public void NotifyFileRenamed(string oldFilePath, string newFilePath, bool isDirectory, Guid? fileId = null)
        {
            // This try covers the synchronous steps only; each queued task has its own try/catch.
            try
            {
                // Both paths arrive in '/' form and are converted separately below.
                _logger.LogDebug("🔔 NotifyFileRenamed from external source: {Old} -> {New}, FileId={FileId}", oldFilePath, newFilePath, fileId);
                // For example, "/A/x.txt" to "/B/y.txt" gives "\A\x.txt" to "\B\y.txt", with
                // parents "\A" and "\B".
                var oldWindowsPath = oldFilePath.Replace('/', '\\');
                var newWindowsPath = newFilePath.Replace('/', '\\');
                // Logs the converted paths that the cache and Explorer steps below use.
                _logger.LogDebug("🔄 Конвертированные пути: {OldWin} -> {NewWin}", oldWindowsPath, newWindowsPath);
                // A root path gives a null parent, and the parent steps guarded by IsNullOrEmpty
                // are skipped.
                var oldParentDir = Path.GetDirectoryName(oldWindowsPath);
                // The two parents are compared with the default, case-sensitive string equality
                // further down.
                var newParentDir = Path.GetDirectoryName(newWindowsPath);

                // Обновляем связь FileId → путь на новый путь.
                if (fileId.HasValue)
                {
                    // The indexer adds the link or overwrites it, so InvalidateFileCache resolves
                    // this FileId to the new path from now on.
                    _fileIdToPath[fileId.Value] = newWindowsPath;
                    // The stored path is in '\' form, the form InvalidateFileCache passes to
                    // RemoveFromReadCache.
                    _logger.LogDebug("⚡ FileId={FileId} path updated to {NewPath}", fileId.Value, newWindowsPath);
                }

                // L0 cache: старый и новый пути невалидны (файл переехал).
                InvalidateMetadataCache(oldWindowsPath);
                // The new path may hold a cached "not found" or a record of an earlier file, so it
                // is cleared as well.
                InvalidateMetadataCache(newWindowsPath);
                // The old parent's L0 entry is cleared because the entry has left it.
                if (!string.IsNullOrEmpty(oldParentDir))
                    InvalidateMetadataCache(oldParentDir);
                // When the rename stays in one folder, the parents are equal and that folder is
                // cleared only once. "\A" and "\a" count as different under this comparison.
                if (!string.IsNullOrEmpty(newParentDir) && newParentDir != oldParentDir)
                    InvalidateMetadataCache(newParentDir);

                // Инвалидируем кэш содержимого родительских папок (старой и новой)
                if (!string.IsNullOrEmpty(oldParentDir))
                {
                    // "\A" becomes "/A" for the cache service's key form.
                    var oldParentVirtualPath = oldParentDir.Replace('\\', '/');
                    // Queued on the thread pool. The method does not wait for the old parent's
                    // listing to be invalidated.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The old parent's listing still shows the old name until this
                            // completes.
                            await _cacheService.InvalidateDirectoryContentsAsync(oldParentVirtualPath);
                            // Logged only after the awaited call succeeds.
                            _logger.LogDebug("⚡ Old parent directory contents cache invalidated: {ParentPath}", oldParentVirtualPath);
                        }
                        catch (Exception ex)
                        {
                            // Logged and swallowed inside the task.
                            _logger.LogWarning(ex, "⚠️ Ошибка при инвалидации кэша содержимого старой родительской папки: {ParentPath}", oldParentVirtualPath);
                        }
                    });
                }
                // The new parent's listing is queued only when it differs from the old one. For a
                // rename within one folder, the task above already covers it.
                if (!string.IsNullOrEmpty(newParentDir) && newParentDir != oldParentDir)
                {
                    // "\B" becomes "/B" to match the cache service's keys.
                    var newParentVirtualPath = newParentDir.Replace('\\', '/');
                    // A separate task, so the two parent invalidations may finish in either order.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Drops the new parent's cached listing so the moved entry appears
                            // when that folder is next enumerated.
                            await _cacheService.InvalidateDirectoryContentsAsync(newParentVirtualPath);
                            // Runs after the awaited invalidation has completed.
                            _logger.LogDebug("⚡ New parent directory contents cache invalidated: {ParentPath}", newParentVirtualPath);
                        }
                        catch (Exception ex)
                        {
                            // Logged only; the L0 entries were already cleared on the calling
                            // thread.
                            _logger.LogWarning(ex, "⚠️ Ошибка при инвалидации кэша содержимого новой родительской папки: {ParentPath}", newParentVirtualPath);
                        }
                    });
                }

                // Для переименованных папок инвалидируем prefix (listing контейнера под внутренние дочерние пути).
                if (isDirectory)
                {
                    // Both folder paths go into one prefix call, so entries cached under either
                    // the old or the new name are dropped together.
                    var oldFolderVirtualPath = oldWindowsPath.Replace('\\', '/');
                    // For example, "\A\Sub" and "\B\Sub" become "/A/Sub" and "/B/Sub".
                    var newFolderVirtualPath = newWindowsPath.Replace('\\', '/');
                    // Runs separately from the parent-listing tasks above.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Both prefixes are passed in a single call.
                            await _cacheService.InvalidateFolderPathPrefixesAsync(new[] { oldFolderVirtualPath, newFolderVirtualPath });
                            // Logged once for both prefixes, after the call completes.
                            _logger.LogDebug("⚡ Renamed folder prefix metadata+dircontents invalidated: {OldPath} и {NewPath}", oldFolderVirtualPath, newFolderVirtualPath);
                        }
                        catch (Exception ex)
                        {
                            // Any failure of the prefix call is logged here and not rethrown.
                            _logger.LogWarning(ex, "⚠️ Ошибка при prefix-инвалидации переименованной папки: {Old} -> {New}", oldFolderVirtualPath, newFolderVirtualPath);
                        }
                    });
                }

                // The old-name and new-name notifications are sent one after the other from the
                // same task, so they go out as a pair and in that order.
                _ = Task.Run(() =>
                {
                    // Failures in any of the four notifications end up in this task's catch.
                    try
                    {
                        // Уведомляем о старом имени
                        NotifyOfChange(Fsp.Interop.NotifyAction.RenamedOldName, oldWindowsPath, false);
                        // Уведомляем о новом имени
                        NotifyOfChange(Fsp.Interop.NotifyAction.RenamedNewName, newWindowsPath, false);

                        // Дополнительно уведомляем об изменении родительских папок
                        if (!string.IsNullOrEmpty(oldParentDir))
                        {
                            // Unlike the create and delete paths, both parents are reported here
                            // with the listing-changed flag false.
                            NotifyOfChange(Fsp.Interop.NotifyAction.Modified, oldParentDir, false);
                        }
                        // Skipped when the rename stays in one folder, so the shared parent is
                        // notified only once.
                        if (!string.IsNullOrEmpty(newParentDir) && newParentDir != oldParentDir)
                        {
                            // The new parent gets the same Modified notification with the flag
                            // false.
                            NotifyOfChange(Fsp.Interop.NotifyAction.Modified, newParentDir, false);
                        }

                        // Logged after the rename pair and the parent notifications have all been
                        // sent.
                        _logger.LogInformation("✅ Explorer notified and cache invalidated for renamed file: {Old} -> {New}", oldWindowsPath, newWindowsPath);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed, because no caller is waiting on this task.
                        _logger.LogWarning(ex, "⚠️ Ошибка при отправке отложенного уведомления Explorer: {Old} -> {New}", oldWindowsPath, newWindowsPath);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only when the synchronous part throws, for example on a null path.
                _logger.LogWarning(ex, "⚠️ Не удалось уведомить Windows Explorer о переименовании файла: {OldPath} -> {NewPath}", oldFilePath, newFilePath);
            }
        }

        /// <summary>
        /// Публичный метод для внешнего уведомления об изменении файла
        /// </summary>
        public void NotifyFileModified(string filePath, bool isDirectory, Guid? fileId = null)
        {
            // This try covers only the synchronous steps; the queued tasks catch and log their own
            // errors.
            try
            {
                // isDirectory picks which listing is invalidated: a folder's own listing, or a
                // file's parent listing.
                _logger.LogDebug("🔔 NotifyFileModified from external source: {FilePath}, isDirectory={IsDirectory}, FileId={FileId}", filePath, isDirectory, fileId);
                // For example, "/Docs/a.txt" becomes "\Docs\a.txt".
                var windowsPath = filePath.Replace('/', '\\');

                // Серверная инвалидация кэша файла по FileId (file: -> stale:).
                if (fileId.HasValue)
                {
                    // Fire-and-forget: the task is discarded, and with no cache service nothing is
                    // called.
                    _ = _cacheService?.InvalidateFileFromServerAsync(fileId.Value);
                    // Logged as soon as the invalidation is started, not when it completes.
                    _logger.LogDebug("⚡ Cache server-invalidated (file:->stale:) FileId={FileId}", fileId.Value);
                }

                // L0 cache: запись по пути могла устареть.
                InvalidateMetadataCache(windowsPath);

                // Инвалидируем кэш содержимого папок и файлов
                if (isDirectory)
                {
                    // Для папок инвалидируем кэш содержимого папки
                    var directoryVirtualPath = windowsPath.Replace('\\', '/');
                    // For a folder, its own listing is invalidated (for example "/Docs"), because
                    // the change is inside it. The folder's parent listing is not touched.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Errors from the awaited call are caught in this task.
                        try
                        {
                            // Drops the folder's cached listing so the next enumeration reloads
                            // it.
                            await _cacheService.InvalidateDirectoryContentsAsync(directoryVirtualPath);
                            // Logged only after the invalidation has completed.
                            _logger.LogDebug("⚡ Directory contents cache invalidated: {DirectoryPath}", directoryVirtualPath);
                        }
                        catch (Exception ex)
                        {
                            // Logged and swallowed; the L0 entry for the path was already cleared.
                            _logger.LogWarning(ex, "⚠️ Ошибка при инвалидации кэша содержимого папки: {DirectoryPath}", directoryVirtualPath);
                        }
                    });
                }
                else
                {
                    // Для файлов инвалидируем кэш содержимого родительской папки
                    var parentDir = Path.GetDirectoryName(windowsPath);
                    // A root path has no parent, so only the file's own L0 entry is cleared.
                    if (!string.IsNullOrEmpty(parentDir))
                    {
                        // For a file, the parent's L0 entry is also cleared, since metadata cached
                        // for the folder may no longer match.
                        InvalidateMetadataCache(parentDir);

                        // "\Docs" becomes "/Docs" to match the cache service's keys.
                        var parentVirtualPath = parentDir.Replace('\\', '/');
                        // Queued on the thread pool, like the other listing invalidations.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            // Errors from the awaited call are caught here.
                            try
                            {
                                // Drops the parent's cached listing so it is reloaded on the next
                                // enumeration.
                                await _cacheService.InvalidateDirectoryContentsAsync(parentVirtualPath);
                                // Logged after the invalidation completes.
                                _logger.LogDebug("⚡ Parent directory contents cache invalidated: {ParentPath}", parentVirtualPath);
                            }
                            catch (Exception ex)
                            {
                                // A failure is only logged; the L0 entries are already gone.
                                _logger.LogWarning(ex, "⚠️ Ошибка при инвалидации кэша содержимого родительской папки: {ParentPath}", parentVirtualPath);
                            }
                        });
                    }
                }

                // 🚀 ОПТИМИЗИРОВАННАЯ РАЗГРУЗКА: Все уведомления выполняются асинхронно
                _ = Task.Run(() =>
                {
                    // Notifications for this change are sent from one background task.
                    try
                    {
                        // Уведомляем об изменении файла - используем только Modified для избежания множественных обновлений
                        NotifyOfChange(Fsp.Interop.NotifyAction.Modified, windowsPath, false);

                        // Также уведомляем родительскую папку об изменении (только для файлов, не для папок)
                        if (!isDirectory)
                        {
                            // parentDir is worked out again inside the lambda, giving the same
                            // value as in the branch above.
                            var parentDir = Path.GetDirectoryName(windowsPath);
                            // For a path directly under the root, the parent is "\"; only the root
                            // path itself yields null here.
                            if (!string.IsNullOrEmpty(parentDir))
                            {
                                // The parent is reported as Modified with the listing flag false,
                                // as in the rename path.
                                NotifyOfChange(Fsp.Interop.NotifyAction.Modified, parentDir, false);
                            }
                        }

                        // The log tells folder changes from file changes by the isDirectory
                        // argument.
                        _logger.LogInformation("✅ Explorer notified and cache invalidated for modified {Type}: {FilePath}",
                            isDirectory ? "directory" : "file", windowsPath);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed, because no caller is waiting on this task.
                        _logger.LogWarning(ex, "⚠️ Ошибка при отправке отложенного уведомления Explorer: {FilePath}", windowsPath);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if the synchronous part throws.
                _logger.LogWarning(ex, "⚠️ Не удалось уведомить Windows Explorer об изменении файла: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Публичный метод для внешнего обновления директории
        /// </summary>
        public void RefreshDirectory(string directoryPath = "\\")
        {
            // With the default argument, the root "\" is refreshed.
            try
            {
                // The path is logged as received, before any separator conversion.
                _logger.LogDebug("🔄 RefreshDirectory from external source: {DirectoryPath}", directoryPath);
                // Converting to '\' and then back to '/' turns mixed input into one form. For
                // example, "/Docs" gives "\Docs" for WinFsp and "/Docs" for the cache service.
                var windowsPath = directoryPath.Replace('/', '\\');
                // The virtual '/' path is the one passed to the cache service below.
                var virtualPath = windowsPath.Replace('\\', '/');

                // Инвалидируем кэш содержимого директории
                _ = Task.Run(async () =>
                {
                    // Errors from the cache service are caught inside the task.
                    try
                    {
                        // Drops the folder's cached listing so the next enumeration reloads it.
                        await _cacheService.InvalidateDirectoryContentsAsync(virtualPath);
                        // Logged only after the invalidation has finished.
                        _logger.LogDebug("⚡ Directory contents cache invalidated: {VirtualPath}", virtualPath);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed, so the Explorer notification below still goes out.
                        _logger.LogWarning(ex, "⚠️ Ошибка при инвалидации кэша содержимого папки: {VirtualPath}", virtualPath);
                    }
                });

                // This runs on the calling thread, so the L0 entry may be gone before the listing
                // invalidation queued above has run.
                InvalidateMetadataCache(windowsPath);

                // 🚀 ОПТИМИЗИРОВАННАЯ РАЗГРУЗКА: Все уведомления выполняются асинхронно
                _ = Task.Run(() =>
                {
                    // The notification runs in its own task, separate from the cache invalidation.
                    try
                    {
                        // Уведомляем об изменении ТОЛЬКО директории (Explorer обновит содержимое)
                        NotifyOfChange(Fsp.Interop.NotifyAction.Modified, windowsPath, false);

                        // Logged after the notification has been sent.
                        _logger.LogInformation("🔄 Explorer notified and cache invalidated for directory: {DirectoryPath}", windowsPath);
                    }
                    catch (Exception ex)
                    {
                        // Logged and swallowed, because no caller is waiting on this task.
                        _logger.LogWarning(ex, "⚠️ Ошибка при отправке отложенного уведомления Explorer для директории: {DirectoryPath}", windowsPath);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if the synchronous part throws, for example on a null path.
                _logger.LogWarning(ex, "⚠️ Failure during external directory refresh: {DirectoryPath}", directoryPath);
            }
        }




        /// <summary>
        /// Инвалидация локального кэша файла (вызывается при получении WebSocket события)
        /// </summary>
        public void InvalidateFileCache(Guid fileId, string reason)
        {
            // Failures are logged and not thrown to the caller.
            try
            {
                // reason is only logged; it does not change what is invalidated.
                _logger.LogDebug("🗑️ InvalidateFileCache: FileId={FileId}, Reason={Reason}", fileId, reason);

                // Серверная инвалидация: локальные записи по FileId помечаются устаревшими.
                _ = _cacheService?.InvalidateFileFromServerAsync(fileId);

                // L1 _readCache инвалидируется отдельно от иерархического кэша.
                // Guarded lookup: если _fileIdToPath не знает FileId - ок, нечего удалять.
                if (_fileIdToPath.TryGetValue(fileId, out var cachedPath))
                {
                    // The path comes from _fileIdToPath, which NotifyFileRenamed keeps up to date
                    // and NotifyFileDeleted clears. After a delete, this step is therefore
                    // skipped.
                    RemoveFromReadCache(cachedPath);
                    // Logged only when a path was found for the FileId.
                    _logger.LogInformation("🗑️ _readCache invalidated by server for: {FilePath} (FileId={FileId})", cachedPath, fileId);
                }

                // Logged whether or not a read-cache entry was found, since the server-side
                // invalidation was started in both cases.
                _logger.LogInformation("✅ Local cache invalidated for file: FileId={FileId}, Reason={Reason}", fileId, reason);
            }
            catch (Exception ex)
            {
                // Catches failures from the synchronous steps; the discarded server-side task is
                // not covered here.
                _logger.LogWarning(ex, "⚠️ Не удалось инвалидировать локальный кэш файла: FileId={FileId}", fileId);
            }
        }

        /// <summary>
        /// Полная инвалидация всех кешей VFS
        /// Вызывается при длительном оффлайне для полного освежения
        /// </summary>
        public async System.Threading.Tasks.Task InvalidateAllCachesAsync()
        {
            // Logged at warning level so the start of a full reset stands out among routine
            // messages.
            _logger.LogWarning(
                "VFS_FULL_INVALIDATION: Начинается полная инвалидация всех кешей (длительный оффлайн)");
            // The method catches every failure and does not rethrow, so the awaiting caller always
            // sees the task complete normally. A failure part-way leaves the steps after it
            // undone.
            try
            {
                // 1. Очистить L1 + L2 через сервис иерархического кэша
                if (_cacheService != null)
                {
                    // This is awaited, so the L1/L2 layers are cleared before the local
                    // dictionaries below.
                    await _cacheService.ClearAllAsync();
                    _logger.LogInformation(
                        "VFS_FULL_INVALIDATION: L1/L2 кеш (IHierarchicalCacheService) очищен");
                }

                // 1b. Очистить L0 metadata кэш VFSOperations
                var l0Count = _l0MetadataCache.Count;
                // The count is read before Clear only for the log. Entries added in between are
                // cleared but not counted.
                _l0MetadataCache.Clear();
                _logger.LogInformation(
                    "VFS_FULL_INVALIDATION: L0 metadata cache очищен ({Count} записей)",
                    l0Count);

                // 2. Очистить кеш безопасности
                var securityCount = _securityCache.Count;
                // Drops both the bare-path and the ":SECURITY" keys.
                _securityCache.Clear();
                _logger.LogInformation(
                    "VFS_FULL_INVALIDATION: Security cache очищен ({Count} записей)",
                    securityCount);

                // 3. Очистить read cache
                var readCacheCount = _readCache.Count;
                // ClearReadCache is used instead of a plain Clear, leaving the read cache's
                // bookkeeping to that method.
                ClearReadCache();
                _logger.LogInformation(
                    "VFS_FULL_INVALIDATION: Read cache очищен ({Count} записей)",
                    readCacheCount);

                // 4. Очистить кеш корневой директории
                _rootDirectoryCache = null;
                _logger.LogInformation(
                    "VFS_FULL_INVALIDATION: Root directory cache сброшен");

                // 5. Сбросить delta-синхронизацию — после долгого оффлайна локальный base-кэш
                //    заведомо не совпадает с серверным контентом
                _fileSystemHandler.ClearDeltaBases();

                // 6. Очистить связки Office atomic save (_officeAtomicRename):
                //    после полной инвалидации они устарели.
                var officeAtomicCount = _officeAtomicRename.Count;
                // The count is taken first so the log line is written only when pairs actually
                // existed.
                _officeAtomicRename.Clear();
                // Nothing is logged when the map was already empty.
                if (officeAtomicCount > 0)
                {
                    _logger.LogInformation(
                        "VFS_FULL_INVALIDATION: Atomic Office Save связки очищены ({Count} записей)",
                        officeAtomicCount);
                }

                // 6.5. Отменить отложенные CAD-разблокировки, освободить server-locks
                //      и очистить _serverLocksByPath.
                CancelAllCadDeferredUnlocks();
                // Deferred unlocks are cancelled first, then the locks are released, and only
                // after that awaited call is the path map cleared, in that order.
                await ReleaseAllServerLocksAsync();
                // The count is read after the release, just before Clear, and is used only for the
                // log line.
                var lockCount = _serverLocksByPath.Count;
                // Clearing the map drops local bookkeeping only; the release above is the step
                // that talks to the server.
                _serverLocksByPath.Clear();
                // Logged only when there were entries to clear.
                if (lockCount > 0)
                {
                    _logger.LogInformation(
                        "VFS_FULL_INVALIDATION: _serverLocksByPath очищен ({Count} записей)",
                        lockCount);
                }

                // 7. Очистить PagedRangeCache: после полного сброса буферы чанков
                //    держать нельзя, свежие данные загрузятся при следующем чтении.
                _fileSystemHandler.ClearPagedRangeCache();
                // The log line follows the ClearPagedRangeCache call.
                _logger.LogInformation(
                    "VFS_FULL_INVALIDATION: PagedRangeCache (uncacheable files) очищен");

                // 8. Уведомить WinFsp/Explorer об изменении корневой директории,
                //    чтобы Проводник перечитал метаданные.
                try
                {
                    // Only the root is reported, with the listing flag false. Explorer is not told
                    // about each cleared path.
                    NotifyOfChange(Fsp.Interop.NotifyAction.Modified,
                                            "\\", directoryListingChanged: false);
                    // Written only after the notification call returns without throwing.
                    _logger.LogInformation(
                        "VFS_FULL_INVALIDATION: Explorer уведомлён об "
                        + "изменении корневой директории");
                }
                catch (Exception notifyEx)
                {
                    // A failed notification is caught by its own try, so it does not mark the
                    // whole invalidation as failed.
                    _logger.LogWarning(notifyEx,
                        "VFS_FULL_INVALIDATION: Не удалось уведомить Explorer "
                        + "(некритично)");
                }

                // Reached only when every earlier step has completed without throwing.
                _logger.LogWarning(
                    "VFS_FULL_INVALIDATION: Полная инвалидация завершена. "
                    + "Следующие обращения к файлам загрузят свежие данные с сервера.");
            }
            catch (Exception ex)
            {
                // One error log for any step that threw; the steps after it did not run.
                _logger.LogError(ex,
                    "VFS_FULL_INVALIDATION: Ошибка при полной инвалидации кешей");
            }
        }

        /// <summary>
        /// Gives the same Guid for the same name in any letter case and on every run: the name is
        /// lowercased with invariant rules, hashed with MD5, and the 16-byte hash is used directly
        /// as the Guid's bytes. For example, "A.TMP" and "a.tmp" map to the same value.
        /// </summary>
        private static Guid GetTempFileGuid(string fileName)
        {
            // The using block disposes the hash object after one computation.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // ToLowerInvariant does not depend on the current culture, so the result is the
                // same on any machine. UTF-8 covers non-ASCII names.
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(fileName.ToLowerInvariant()));
                // MD5 output is 16 bytes, which is the length the Guid(byte[]) constructor
                // requires.
                return new Guid(hash);
            }
        }

        /// <summary>
        /// Расширения Office Open XML (документы, шаблоны и файлы с макросами Word/Excel/PowerPoint).
        /// </summary>
        private static bool IsOfficeOpenXmlExtension(string extension)
        {
            // A null or empty extension returns false before the switch.
            if (string.IsNullOrEmpty(extension)) return false;
            // Matching is exact and case-sensitive, with the leading dot: ".docx" matches, while
            // ".DOCX" and "docx" do not.
            return extension switch
            {
                ".docx" or ".docm" or ".dotx" => true,
                ".xlsx" or ".xlsm" or ".xltx" => true,
                ".pptx" or ".pptm" or ".potx" => true,
                _ => false
            };
        }

        /// <summary>
        /// Защитная версия DateTime.ToFileTimeUtc(), которая предотвращает KindMismatchException
        /// Конвертирует DateTime.Kind.Unspecified и Local в DateTime.Kind.Utc для совместимости с ToFileTimeUtc()
        /// </summary>
        private static long SafeToFileTimeUtc(DateTime dateTime)
        {
            // Any exception during conversion falls back to the current UTC time, so callers
            // always get a usable file time.
            try
            {
                // FILETIME counts from its 1601 epoch, so earlier values cannot be expressed and
                // are replaced by the current time.
                var minFileTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var maxFileTime = new DateTime(3000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                // DateTime comparisons look only at ticks and ignore Kind, so these checks also
                // work for Local and Unspecified inputs. DateTime.MinValue is already below the
                // lower bound, so its own check adds nothing.
                if (dateTime < minFileTime || dateTime > maxFileTime ||
                    dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
                {
                    // Out-of-range input gives "now" rather than an error, so callers never get an
                    // invalid time.
                    return DateTime.UtcNow.ToFileTimeUtc();
                }

                // Unspecified values are relabelled as UTC without shifting the clock time. For
                // example, 12:00 Unspecified stays 12:00 and is read as 12:00 UTC.
                if (dateTime.Kind == DateTimeKind.Unspecified)
                {
                    dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                }
                else if (dateTime.Kind == DateTimeKind.Local)
                {
                    // Local values are converted, so the clock time moves by the machine's UTC
                    // offset before conversion.
                    dateTime = dateTime.ToUniversalTime();
                }

                // At this point Kind is Utc or has been converted to it, which is what
                // ToFileTimeUtc expects.
                return dateTime.ToFileTimeUtc();
            }
            catch (Exception)
            {
                // Any exception thrown above gives the current UTC time instead of being passed
                // on.
                return DateTime.UtcNow.ToFileTimeUtc();
            }
        }
    }
}
