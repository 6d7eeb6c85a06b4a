/*
 * Tracks and releases server-side file locks for the virtual file system. A concurrent map from
 * path to ServerLockEntry holds each lock id together with a count of open write handles. A lock
 * is released in four situations: when the last counted write handle closes, when an Office "~$"
 * or AutoCAD .dwl/.dwl2 companion temp file is cleaned up, after a cancellable delay for CAD
 * documents, or in bulk on disconnect. Every release first claims the id from the entry, so two
 * concurrent releases cannot both get it, and puts the id back if the server call fails. Releases
 * are held back while a path takes part in an atomic save recorded in _officeAtomicRename, and a
 * timer sends heartbeats for every entry.
 */
using System.Collections.Concurrent;
using Fsp;
using Microsoft.Extensions.Logging;
using FileInfo = Fsp.Interop.FileInfo;


namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Реализация VFS-хэндлера для CgdsFileSystem.
    /// Обеспечивает синхронизацию файлов между локальной системой и S3-хранилищем.
    /// </summary>
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        private static readonly TimeSpan SECURITY_CACHE_TTL = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ROOT_CACHE_TTL = TimeSpan.FromHours(1);
        private static readonly TimeSpan L0_CACHE_TTL = TimeSpan.FromSeconds(3);
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes, that is 16 MiB.
        /// </summary>
        private static readonly int MAX_BUFFER_SIZE = 16 * 1024 * 1024;

        /// <summary>
        /// Runs when a temp file is cleaned up. It finds the locked document that the temp file
        /// belongs to and releases that document's server lock, but only if no write handle on it
        /// is still open and no atomic save involves it. Example: for temp "C:\P\~$port.docx", the
        /// candidates are the lock keys whose directory is "C:\P". The matcher then has to resolve
        /// exactly one of them.
        /// </summary>
        private void TryReleaseOwnerLockOnTempCleanup(string tempFilePath)
        {
            // With no registered locks there is nothing to match, so the directory scan is
            // skipped.
            if (_serverLocksByPath.IsEmpty)
                return;

            var tempFileName = Path.GetFileName(tempFilePath);
            if (string.IsNullOrEmpty(tempFileName))
                return;

            // A null directory is mapped to an empty string on both sides, so the case-insensitive
            // comparison never sees null.
            var lockDirOnly = Path.GetDirectoryName(tempFilePath) ?? string.Empty;
            var ownerCandidates = _serverLocksByPath.Keys
                .Where(k => string.Equals(
                    Path.GetDirectoryName(k) ?? string.Empty,
                    lockDirOnly,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (ownerCandidates.Count == 0)
            {
                return;
            }

            string? ownerDocPath = null;
            string lockKind;
            // Only the Office matcher sets this value. It stays -1 for CAD temp files and is used
            // only in the log line.
            int ownerMatchMode = -1;

            // A "~$" prefix marks an Office owner file. Otherwise only the .dwl and .dwl2
            // extensions go on, and any other temp file leaves at the extension check.
            if (tempFileName.StartsWith("~$", StringComparison.Ordinal))
            {
                if (!OfficeOwnerLockMatcher.TryResolveSingleLockedDocument(
                        tempFilePath,
                        ownerCandidates,
                        out ownerDocPath,
                        out ownerMatchMode))
                {
                    _logger.LogInformation(
                        "Cleanup temp: owner-lock {Temp} — нет единственного сопоставления Word (~$) в папке (кандидатов в lock-map: {Count})",
                        tempFilePath,
                        ownerCandidates.Count);
                    return;
                }

                // lockKind is either "~$" or the extension as it was typed (for example ".DWL").
                // Later code tests it against "~$" to tell Office locks from CAD locks.
                lockKind = "~$";
            }
            else
            {
                var tempExt = Path.GetExtension(tempFileName);
                if (!tempExt.Equals(".dwl", StringComparison.OrdinalIgnoreCase) &&
                    !tempExt.Equals(".dwl2", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!CadOwnerLockMatcher.TryResolveSingleLockedDocument(
                        tempFilePath,
                        ownerCandidates,
                        out ownerDocPath))
                {
                    _logger.LogInformation(
                        "Cleanup temp: owner-lock {Temp} — нет единственного сопоставления AutoCAD (.dwl/.dwl2) в папке (кандидатов в lock-map: {Count})",
                        tempFilePath,
                        ownerCandidates.Count);
                    return;
                }

                lockKind = tempExt;
            }

            if (string.IsNullOrEmpty(ownerDocPath))
                return;

            // The owner document still has counted write handles, so its lock is kept. For CAD
            // kinds a delayed unlock is scheduled, which checks the companion files again after
            // the delay. For Office kinds the lock is left for TryReleaseWriteHandleServerLock to
            // release once the count reaches zero.
            var ownerRefCount = GetWriteHandleRefCount(ownerDocPath);
            if (ownerRefCount > 0)
            {
                _logger.LogInformation(
                    "Cleanup temp: owner-lock {Kind} пропущен — документ ещё открыт (RefCount={RefCount}): {Doc}, temp={Temp}",
                    lockKind, ownerRefCount, ownerDocPath, tempFilePath);
                if (lockKind != "~$")
                {
                    ScheduleCadDeferredOwnerLockUnlock(ownerDocPath);
                }
                return;
            }

            // The document is either the target or the temp source of a pending atomic save, so
            // the lock is kept for now. CAD kinds again get a delayed retry.
            if (IsPathInAtomicOfficeSave(ownerDocPath))
            {
                _logger.LogInformation(
                    "Cleanup temp: owner-lock {Kind} пропущен — atomic save in progress: {Doc}, temp={Temp}",
                    lockKind, ownerDocPath, tempFilePath);
                if (lockKind != "~$")
                {
                    ScheduleCadDeferredOwnerLockUnlock(ownerDocPath);
                }
                return;
            }

            if (_serverLocksByPath.TryGetValue(ownerDocPath, out var entry))
            {
                // Claiming empties the entry's LockId under its lock. Any concurrent release that
                // comes later sees an empty id and does not unlock a second time.
                if (entry.TryClaimLockIdForRelease(out var ownerLockId))
                {
                    try
                    {
                        // The async unlock runs on a thread-pool task and this synchronous method
                        // blocks on Result. A thrown error arrives wrapped in an
                        // AggregateException and lands in the catch below.
                        if (Task.Run(async () => await _fileSystemHandler.UnlockFileAsync(ownerDocPath, ownerLockId)).Result)
                        {
                            // On success the entry is dropped, and any pending deferred CAD unlock
                            // for the same document is cancelled, since the lock is already gone.
                            _serverLocksByPath.TryRemove(ownerDocPath, out _);
                            CancelCadDeferredUnlock(ownerDocPath);
                            if (lockKind == "~$")
                            {
                                _logger.LogInformation(
                                    "Cleanup temp: owner-lock ~$ снята блокировка с {Doc} (temp={Temp}, matchMode={Mode}), LockId={LockId}",
                                    ownerDocPath, tempFilePath, ownerMatchMode, ownerLockId);
                            }
                            else
                            {
                                _logger.LogInformation(
                                    "Cleanup temp: owner-lock {Kind} снята блокировка с {Doc} (temp={Temp}), LockId={LockId}",
                                    lockKind, ownerDocPath, tempFilePath, ownerLockId);
                            }
                        }
                        else
                        {
                            // The id is put back only if the field is still empty. A lock id set
                            // by RegisterServerLock in the meantime is therefore not overwritten,
                            // and the heartbeat keeps sending for the restored id.
                            entry.RestoreLockIdIfEmpty(ownerLockId);
                            _logger.LogWarning(
                                "Cleanup temp: unlock owner-lock не удался для {Doc}, LockId восстановлен",
                                ownerDocPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        entry.RestoreLockIdIfEmpty(ownerLockId);
                        _logger.LogWarning(ex,
                            "Cleanup temp: ошибка unlock owner-lock для {Doc}",
                            ownerDocPath);
                    }
                }
                else
                {
                    // An entry with an empty LockId exists when IncrementWriteHandleRefCount
                    // created it before any id was registered, or when another release already
                    // claimed the id. The write-handle count was zero above, so the record is
                    // simply dropped.
                    _serverLocksByPath.TryRemove(ownerDocPath, out _);
                    _logger.LogDebug(
                        "Cleanup temp: owner-lock {Kind} — запись без активного LockId удалена: {Doc} (temp={Temp})",
                        lockKind, ownerDocPath, tempFilePath);
                }
            }
        }

        /// <summary>
        /// Runs when a handle closes; logSource only names the caller in log lines. It decrements
        /// the write-handle count once per context. The server lock is released only when the count
        /// reaches zero and neither an atomic save nor a live CAD companion file involves the path.
        /// Whatever the outcome, the context's ServerLockId is cleared in finally.
        /// </summary>
        private void TryReleaseWriteHandleServerLock(FileContext context, string logSource)
        {
            // Источник истины по числу хэндлов — WriteHandleRefCount.
            if (!context.ContributesToWriteRefCount || context.WriteRefCountReleased)
                return;

            // The flag is set before the decrement, so a second call for the same context stops at
            // the guard and the count is not lowered twice.
            context.WriteRefCountReleased = true;
            var lockPath = context.FileName;
            // When no entry exists the decrement returns 0. The zero branch below then finds no
            // entry and does nothing.
            var refAfter = DecrementWriteHandleRefCount(lockPath);
            if (refAfter < 0)
            {
                _logger.LogWarning(
                    "{Source}: отрицательный WriteHandleRefCount для {FileName} — возможная рассинхронизация",
                    logSource, lockPath);
                // Only the local copy is clamped (for example -1 becomes 0); the stored count is
                // left as it is.
                refAfter = 0;
            }

            try
            {
                // Returning here still runs finally, so the context loses its lock id while the
                // server lock stays held for the save.
                if (IsPathInAtomicOfficeSave(lockPath))
                {
                    _logger.LogInformation(
                        "🔓 {Source}: unlock отложен (atomic save in progress), RefCount={RefCount}: {FileName}",
                        logSource, refAfter, lockPath);
                    return;
                }

                // AutoCAD release: при Close(.dwg) AutoCAD пишет .dwl/.dwl2 ещё ДО вызова
                // нашего Unlock. Если файл-owner лока (.dwl) уже в VFS/temp — значит CAD
                // сейчас release и unlock нужно отложить; finally по-прежнему очистит context.
                if (CadLockReleaseHelper.HasCompanionOwnerLock(lockPath, EnumerateLocalVirtualPaths()))
                {
                    _logger.LogInformation(
                        "🔓 {Source}: unlock отложен (companion .dwl/.dwl2 жив), RefCount={RefCount}: {FileName}",
                        logSource, refAfter, lockPath);
                    return;
                }

                // Only the last handle, that is a count of 0, releases the lock. A positive count
                // only logs.
                if (refAfter == 0 && _serverLocksByPath.TryGetValue(lockPath, out var entry))
                {
                    if (entry.TryClaimLockIdForRelease(out var lockIdToRelease))
                    {
                        // Same blocking pattern as in cleanup: the async unlock is waited on
                        // through Result.
                        var ok = Task.Run(async () => await _fileSystemHandler.UnlockFileAsync(lockPath, lockIdToRelease)).Result;
                        if (ok)
                        {
                            // The deferred CAD unlock is cancelled here too, so a delayed task
                            // does not try to unlock the same document again later.
                            _serverLocksByPath.TryRemove(lockPath, out _);
                            CancelCadDeferredUnlock(lockPath);
                            _logger.LogInformation(
                                "🔓 {Source}: файл разблокирован на сервере: {FileName}, LockId: {LockId}",
                                logSource, lockPath, lockIdToRelease);
                        }
                        else
                        {
                            // Restoring the id keeps the entry usable for a later release, and for
                            // the heartbeat.
                            entry.RestoreLockIdIfEmpty(lockIdToRelease);
                            _logger.LogWarning(
                                "⚠️ {Source}: не удалось разблокировать файл (LockId восстановлен): {FileName}, LockId: {LockId}",
                                logSource, lockPath, lockIdToRelease);
                        }
                    }
                    else
                    {
                        // LockId уже снят (напр. atomic save) — чистим запись, иначе
                        // heartbeat получит 404 и спамит лог.
                        _serverLocksByPath.TryRemove(lockPath, out _);
                        _logger.LogDebug(
                            "{Source}: локальная запись удалена (LockId уже снят, напр. atomic save): {FileName}",
                            logSource, lockPath);
                    }
                }
                else if (refAfter > 0)
                {
                    _logger.LogDebug(
                        "{Source}: write-хэндл закрыт, lock удерживается (RefCount={RefCount}): {FileName}",
                        logSource, refAfter, lockPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "⚠️ {Source}: ошибка при разблокировке файла: {FileName}",
                    logSource, lockPath);
            }
            finally
            {
                // The id used for release always comes from the ServerLockEntry, so clearing the
                // context's copy here does not affect the server lock.
                context.ServerLockId = null;
            }
        }

        /// <summary>True если путь участвует в atomic save: live-target или активный temp-source.</summary>
        private bool IsPathInAtomicOfficeSave(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (_officeAtomicRename.ContainsKey(path))
                return true;
            foreach (var kvp in _officeAtomicRename)
            {
                if (string.Equals(kvp.Value, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Yields the keys of both local maps lazily, reading each key collection only when the
        /// consumer reaches it. A path present in both maps is yielded twice.
        /// </summary>
        private IEnumerable<string> EnumerateLocalVirtualPaths()
        {
            foreach (var k in _localFileData.Keys) yield return k;
            foreach (var k in _localFileMetadata.Keys) yield return k;
        }

        /// <summary>
        /// Arm QSAVE как только на стороне CAD появляется owner-lock .dwl/.dwl2 (aux CreateEx / binary write).
        /// </summary>
        private void TryArmCadQsaveOnTempCreate(string tempFilePath)
        {
            if (!CadLockReleaseHelper.ShouldArmQsaveOnTempCreate(tempFilePath))
                return;
            if (_serverLocksByPath.IsEmpty)
                return;

            foreach (var dwg in CadLockReleaseHelper.GetLockedDwgsToArmForQsave(
                         tempFilePath,
                         _serverLocksByPath.Keys))
            {
                _officeAtomicRename[dwg] = tempFilePath;
                _logger.LogDebug(
                    "🔗 Atomic Office Save: раннее армирование QSAVE {Dwg} <- {Temp} (CreateEx, до Close/Rename)",
                    dwg, tempFilePath);
            }
        }

        /// <summary>
        /// Если AutoCAD перезаписал .dwl/.dwl2, значит release не завершён — отменяем отложенный unlock.
        /// </summary>
        private void TryCancelCadDeferredUnlockOnOwnerLockCreate(string tempFilePath)
        {
            var tempDir = Path.GetDirectoryName(tempFilePath) ?? string.Empty;
            var tempName = Path.GetFileName(tempFilePath);
            if (string.IsNullOrEmpty(tempName))
                return;

            var tempExt = Path.GetExtension(tempName);
            if (!tempExt.Equals(".dwl", StringComparison.OrdinalIgnoreCase) &&
                !tempExt.Equals(".dwl2", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (_serverLocksByPath.IsEmpty)
                return;

            var ownerCandidates = _serverLocksByPath.Keys
                .Where(k => string.Equals(
                    Path.GetDirectoryName(k) ?? string.Empty,
                    tempDir,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (!CadOwnerLockMatcher.TryResolveSingleLockedDocument(
                    tempFilePath,
                    ownerCandidates,
                    out var ownerDocPath) ||
                string.IsNullOrEmpty(ownerDocPath))
            {
                return;
            }

            CancelCadDeferredUnlock(ownerDocPath);
        }

        /// <summary>
        /// AutoCAD закрывает <b>все</b> хэндлы файла (включая read) вместе с .dwl/.dwl2,
        /// поэтому RefCount не даёт «локальное окно» surplus-записи. Снимаем lock с задержкой
        /// и отменяем снятие, если .dwl/.dwl2 снова появился (AutoCAD ещё release).
        /// </summary>
        private void ScheduleCadDeferredOwnerLockUnlock(string ownerDocPath)
        {
            if (string.IsNullOrEmpty(ownerDocPath))
                return;

            var cts = new CancellationTokenSource();
            // The update delegate cancels and disposes the source it replaces. The empty catch
            // swallows the ObjectDisposedException raised when that older source was already
            // disposed by its own task's finally.
            _cadDeferredUnlockCts.AddOrUpdate(
                ownerDocPath,
                cts,
                (_, existing) =>
                {
                    try
                    {
                        existing.Cancel();
                        existing.Dispose();
                    }
                    catch
                    {
                    }
                    return cts;
                });

            var token = cts.Token;
            var delay = CadLockReleaseHelper.DeferredOwnerLockDelay;
            _logger.LogDebug(
                "Cleanup temp: deferred owner-lock запланирован через {DelayMs}мс: {Doc}",
                delay.TotalMilliseconds,
                ownerDocPath);

            // Passing CancellationToken.None makes the delegate start even if cancellation comes
            // first, so its finally always removes and disposes this source. The task is not
            // awaited.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A cancelled Delay throws OperationCanceledException, which the catch below
                    // swallows. The flag check covers a cancel that lands just after the delay
                    // completes.
                    await Task.Delay(delay, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested)
                        return;

                    // Companion files back in the local VFS maps mean the application holds the
                    // drawing again, so the lock is kept.
                    if (CadLockReleaseHelper.ShouldCancelDeferredUnlock(
                            ownerDocPath,
                            EnumerateLocalVirtualPaths()))
                    {
                        _logger.LogInformation(
                            "Cleanup temp: deferred owner-lock отменён — .dwl/.dwl2 снова появились: {Doc}",
                            ownerDocPath);
                        return;
                    }

                    if (!_serverLocksByPath.TryGetValue(ownerDocPath, out var entry))
                        return;

                    // An entry without an id has nothing to unlock and is removed, as in the other
                    // release paths.
                    if (!entry.TryClaimLockIdForRelease(out var ownerLockId))
                    {
                        _serverLocksByPath.TryRemove(ownerDocPath, out _);
                        return;
                    }

                    try
                    {
                        // Here the unlock is awaited directly rather than blocked on, because this
                        // code already runs inside a thread-pool task.
                        var ok = await _fileSystemHandler.UnlockFileAsync(ownerDocPath, ownerLockId)
                            .ConfigureAwait(false);
                        if (ok)
                        {
                            _serverLocksByPath.TryRemove(ownerDocPath, out _);
                            _logger.LogInformation(
                                "Cleanup temp: deferred owner-lock снята блокировка с {Doc}, LockId={LockId}",
                                ownerDocPath, ownerLockId);
                        }
                        else
                        {
                            entry.RestoreLockIdIfEmpty(ownerLockId);
                            _logger.LogWarning(
                                "Cleanup temp: deferred unlock не удался для {Doc}, LockId восстановлен",
                                ownerDocPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        entry.RestoreLockIdIfEmpty(ownerLockId);
                        _logger.LogWarning(ex,
                            "Cleanup temp: ошибка deferred unlock для {Doc}",
                            ownerDocPath);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Cleanup temp: сбой deferred owner-lock для {Doc}",
                        ownerDocPath);
                }
                finally
                {
                    // The map entry is removed only if it still holds this source. A newer
                    // schedule that replaced it therefore stays registered, and its own
                    // cancellation still works.
                    if (_cadDeferredUnlockCts.TryGetValue(ownerDocPath, out var cur) &&
                        ReferenceEquals(cur, cts))
                    {
                        _cadDeferredUnlockCts.TryRemove(ownerDocPath, out _);
                    }
                    try
                    {
                        cts.Dispose();
                    }
                    catch
                    {
                    }
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Removes the source before cancelling it. The running task's finally then finds a
        /// different source or none under the key, so it only disposes its own. A second Dispose of
        /// a CancellationTokenSource does nothing, and the empty catch covers the race with that
        /// finally.
        /// </summary>
        private void CancelCadDeferredUnlock(string ownerDocPath)
        {
            if (string.IsNullOrEmpty(ownerDocPath))
                return;

            if (!_cadDeferredUnlockCts.TryRemove(ownerDocPath, out var cts))
                return;

            try
            {
                cts.Cancel();
                cts.Dispose();
            }
            catch
            {
            }
        }

        private void CancelAllCadDeferredUnlocks()
        {
            // ToList takes a snapshot of the keys, because CancelCadDeferredUnlock removes keys
            // while the loop runs.
            foreach (var key in _cadDeferredUnlockCts.Keys.ToList())
                CancelCadDeferredUnlock(key);
        }

        /// <summary>
        /// Число активных хэндлов записи на Server Lock для нормализованного пути.
        /// Ключ — исходный путь в Create/CreateEx/SetInformation(rename), значение — <see cref="VFSOperations.FileContext.FileName"/> на Open/Close.
        /// </summary>
        private int GetWriteHandleRefCount(string path)
        {
            // A path with no entry counts as zero open write handles.
            if (!_serverLocksByPath.TryGetValue(path, out var entry))
                return 0;
            return entry.WriteHandleRefCount;
        }

        private void IncrementWriteHandleRefCount(string path)
        {
            // GetOrAdd may create an entry with an empty LockId and a count of 0 before any lock
            // is registered. RegisterServerLock later keeps that count when it sets the id.
            var entry = _serverLocksByPath.GetOrAdd(path, _ => new ServerLockEntry());
            Interlocked.Increment(ref entry.WriteHandleRefCount);
        }

        private int DecrementWriteHandleRefCount(string path)
        {
            if (_serverLocksByPath.TryGetValue(path, out var entry))
            {
                // Interlocked.Decrement returns the new value. For example, two handles give 2,
                // and closing one returns 1.
                return Interlocked.Decrement(ref entry.WriteHandleRefCount);
            }

            return 0;
        }

        private void RegisterServerLock(string path, Guid lockId)
        {
            // Используем AddOrUpdate чтобы атомарно и установить LockId, и сохранить
            // WriteHandleRefCount если запись уже существует (например, второй обработчик
            // уже вызвал IncrementWriteHandleRefCount до того как этот метод запустился).
            _serverLocksByPath.AddOrUpdate(
                path,
                _ => new ServerLockEntry { LockId = lockId, WriteHandleRefCount = 0 },
                (_, existing) => { existing.LockId = lockId; return existing; });
        }

        /// <summary>
        /// Отправка heartbeat-сигналов для всех активных блокировок
        /// </summary>
        private async void OnHeartbeatTimer(object? state)
        {
            try
            {
                if (_serverLocksByPath.IsEmpty)
                    return;

                // Копируем список блокировок, чтобы избежать проблем с изменением коллекции во время итерации
                var locksSnapshot = _serverLocksByPath.ToArray();

                var succeeded = 0;
                var failed = 0;
                var removed = 0;

                foreach (var kvp in locksSnapshot)
                {
                    try
                    {
                        // Отправляем heartbeat асинхронно
                        var statusCode = await _fileSystemHandler.SendLockHeartbeatAsync(kvp.Value.LockId);

                        if (statusCode >= 200 && statusCode < 300)
                        {
                            succeeded++;
                        }
                        else if (statusCode == 404)
                        {
                            // Блокировка не найдена на сервере — удаляем её из локального реестра.
                            // Без этого heartbeat будет отправляться вечно, спамя лог.
                            _serverLocksByPath.TryRemove(kvp.Key, out _);
                            removed++;
                            _logger.LogWarning(
                                "🔓 Heartbeat 404: блокировка {LockId} для {File} не найдена на сервере — удалена из _serverLocksByPath",
                                kvp.Value.LockId, kvp.Key);
                        }
                        else
                        {
                            failed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        _logger.LogWarning(ex,
                            "⚠️ Heartbeat failed для {File}, LockId={LockId}",
                            kvp.Key, kvp.Value.LockId);
                    }
                }

                // Every snapshot entry raises exactly one counter, so this check is false only
                // when the snapshot was empty.
                if (succeeded > 0 || failed > 0 || removed > 0)
                {
                    _logger.LogDebug(
                        "💓 Heartbeat: {Succeeded} OK, {Failed} ошибок, {Removed} удалено (404) из {Total} блокировок",
                        succeeded, failed, removed, locksSnapshot.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Критическая ошибка в OnHeartbeatTimer");
            }
        }

        /// <summary>
        /// Снимает серверные блокировки без удаления локальных записей.
        /// </summary>
        public async Task ReleaseAllServerLocksAsync()
        {
            try
            {
                if (_serverLocksByPath.IsEmpty)
                    return;

                var entries = _serverLocksByPath.ToArray();
                foreach (var kvp in entries)
                {
                    if (!kvp.Value.TryClaimLockIdForRelease(out var lockId))
                        continue;

                    try
                    {
                        var ok = await _fileSystemHandler.UnlockFileAsync(kvp.Key, lockId).ConfigureAwait(false);
                        if (ok)
                        {
                            _serverLocksByPath.TryRemove(kvp.Key, out _);
                        }
                        else
                        {
                            kvp.Value.RestoreLockIdIfEmpty(lockId);
                            _logger.LogWarning(
                                "Disconnect/refresh: серверный unlock не удался для {Path}, LockId восстановлен",
                                kvp.Key);
                        }
                    }
                    catch (Exception ex)
                    {
                        kvp.Value.RestoreLockIdIfEmpty(lockId);
                        _logger.LogWarning(ex,
                            "Disconnect/refresh: ошибка unlock для {Path}",
                            kvp.Key);
                    }
                }

                await _fileSystemHandler.UnlockAllServerLocksForCurrentUserAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Disconnect/refresh: ReleaseAllServerLocksAsync failed");
            }
        }

        /// <summary>
        /// Открытие/работа с файлом через VFS — для учёта в time tracking (не чтение из БД).
        /// </summary>
        private void TryRecordVfsOpenForTimeTracking(string virtualPath)
        {
            if (_vfsActivityTracker == null)
                return;

            _ = RecordVfsOpenForTimeTrackingAsync(virtualPath);
        }

        private async Task RecordVfsOpenForTimeTrackingAsync(string virtualPath)
        {
            try
            {
                // Trailing separators are trimmed so that "Proj/Folder/" gives the name "Folder"
                // instead of an empty string. A bare "/" still gives an empty name and is skipped.
                var trimmed = virtualPath.TrimEnd('/', '\\');
                var fileName = Path.GetFileName(trimmed);
                if (string.IsNullOrWhiteSpace(fileName))
                    return;

                // projectId stays null when no resolver is set, and both trackers accept that null
                // value.
                Guid? projectId = null;
                if (_vfsProjectResolver != null)
                {
                    projectId = await _vfsProjectResolver
                        .TryResolveProjectIdFromVirtualPathAsync(virtualPath)
                        .ConfigureAwait(false);
                }

                // Relies on the null check in TryRecordVfsOpenForTimeTracking, since this method
                // is only started from there.
                _vfsActivityTracker.TryRecordFileOpened(virtualPath, fileName, projectId);

                _weakFileTracker?.RecordFileActivity(virtualPath, fileName, projectId);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Time tracking: не удалось записать Open VFS {Path}", virtualPath);
            }
        }

        /// <summary>
        /// Stops the heartbeat timer first, so no heartbeat fires during teardown. Write buffers
        /// are flushed before they are cleared. A failure in one flush is logged and the loop goes
        /// on to the next buffer.
        /// </summary>
        public void Dispose()
        {
            // Останавливаем таймер heartbeat
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            
            // Выводим сводку по методам перед закрытием
            LogMethodCallSummary();

            // Принудительный flush всех буферов записи перед закрытием
            foreach (var buffer in _writeBuffers)
            {
                try
                {
                    FlushWriteBuffer(buffer.Key);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Ошибка при flush буфера записи для {FileName} при Dispose",
                        buffer.Key);
                }
            }

            // Очищаем буферы записи
            _writeBuffers.Clear();
            // The handler's spill paths for chunked writes are cleared together with the write
            // buffers.
            _fileSystemHandler.ClearAllChunkedWriteSpillPaths();

            // Очищаем временные файлы из памяти
            if (_localFileData.Count > 0 || _localFileMetadata.Count > 0)
            {
                _logger.LogInformation(
                    "🧹 Очистка временных файлов из памяти: {DataCount} содержимое, {MetadataCount} метаданные",
                    _localFileData.Count,
                    _localFileMetadata.Count);
                
                // Группируем по категориям для статистики
                var categoryStats = new Dictionary<string, (int Count, long TotalSize)>();
                // Only _localFileData feeds the statistics. Each category collects a file count
                // and a byte total; for example, two entries of 10 and 30 bytes in one category
                // give (2, 40).
                foreach (var kvp in _localFileData)
                {
                    var category = TemporaryFileDetector.GetTemporaryFileCategory(kvp.Key);
                    if (!categoryStats.ContainsKey(category))
                        categoryStats[category] = (0, 0);
                    categoryStats[category] = (categoryStats[category].Count + 1, 
                                               categoryStats[category].TotalSize + kvp.Value.Length);
                }
                
                foreach (var kvp in categoryStats)
                {
                    _logger.LogInformation("   - {Category}: {Count} файлов, {Size} байт",
                        kvp.Key, kvp.Value.Count, kvp.Value.TotalSize);
                }
                
                _localFileData.Clear();
                _localFileMetadata.Clear();
            }

            _officeAtomicRename.Clear();
            // Cancels every deferred CAD unlock still waiting on its delay. A task that has
            // already passed its delay still finishes its unlock.
            CancelAllCadDeferredUnlocks();
            _openContextsByPath.Clear();

            // Очищаем кэши
            _securityCache.Clear();
            ClearReadCache();

            _logger.LogInformation("🧹 VFS буферы записи очищены и кэши сброшены при Dispose.");
        }
        private class WriteBuffer
        {
            public byte[] Data = Array.Empty<byte>();
            public long Offset;
            public DateTime LastWriteTime;
            public long ActualDataLength;
            public int MaxBufferSize;
        }

        /// <summary>
        /// Временный файл с растущим буфером (аналог MemoryStream({@code SetFileSize})).
        /// </summary>
        private sealed class TempFileBuffer
        {
            public byte[] Buffer;
            public long Length;

            public TempFileBuffer(long initialCapacity)
            {
                Buffer = initialCapacity > 0 ? new byte[initialCapacity] : Array.Empty<byte>();
                Length = 0;
            }

            public void EnsureCapacity(long requiredSize)
            {
                if (requiredSize <= Buffer.Length)
                    return;

                // New capacity = max(required, 1.5 × current). For example, with a capacity of
                // 1000, a need of 1200 gives 1500 and a need of 2000 gives 2000. From an empty
                // buffer, 0 × 1.5 = 0, so the capacity becomes exactly the required size.
                var neu = new byte[Math.Max(requiredSize, (long)(Buffer.Length * 1.5))];
                if (Length > 0)
                    System.Buffer.BlockCopy(Buffer, 0, neu, 0, (int)Length);
                Buffer = neu;
            }

            public byte[] ToArray()
            {
                // Returns a copy trimmed to Length, not the whole backing array.
                if (Length == 0)
                    return Array.Empty<byte>();
                var result = new byte[Length];
                System.Buffer.BlockCopy(Buffer, 0, result, 0, (int)Length);
                return result;
            }
        }

        /// <summary>
        /// Запись о серверной блокировке.
        /// Захват и восстановление LockId выполняются атомарно под объектом _sync,
        /// что исключает двойное освобождение блокировки при конкурентном вызове Unlock/Cleanup.
        /// </summary>
        private sealed class ServerLockEntry
        {
            private readonly object _sync = new object();
            public Guid LockId;
            public int WriteHandleRefCount;

            /// <summary>
            /// Атомарно захватывает LockId для освобождения: возвращает его и очищает поле под lock.
            /// Если LockId уже пуст — другой поток уже забрал блокировку; возвращает false.
            /// </summary>
            public bool TryClaimLockIdForRelease(out Guid lockId)
            {
                lock (_sync)
                {
                    // Emptying the field here makes any later claimer get false until a new id is
                    // registered or restored.
                    if (LockId == Guid.Empty) { lockId = Guid.Empty; return false; }
                    lockId = LockId;
                    LockId = Guid.Empty;
                    return true;
                }
            }

            /// <summary>
            /// Восстанавливает LockId при неудачной попытке Unlock, только если поле осталось пустым
            /// (т.е. никто другой не успел установить новый LockId).
            /// </summary>
            public void RestoreLockIdIfEmpty(Guid lockId)
            {
                // Restoring Guid.Empty would change nothing, so it returns before taking the lock.
                if (lockId == Guid.Empty) return;
                lock (_sync) { if (LockId == Guid.Empty) LockId = lockId; }
            }
        }

        private class DirectoryContext
        {
            public List<VirtualFileInfo> Files { get; set; } = new List<VirtualFileInfo>();
            public int CurrentIndex { get; set; }
            public string CurrentMarker { get; set; } = string.Empty;
            public bool IsInitialized { get; set; }
        }

        private class FileContext : IDisposable
        {
            public string FileName { get; set; } = string.Empty;
            public uint GrantedAccess { get; set; }
            public uint CreateOptions { get; set; }
            public bool IsDirectory { get; set; }

            public uint? PendingFileAttributes { get; set; }
            public ulong? PendingCreationTime { get; set; }
            public ulong? PendingLastAccessTime { get; set; }
            public ulong? PendingLastWriteTime { get; set; }
            public ulong? PendingChangeTime { get; set; }
            public ulong? PendingFileSize { get; set; }
            public ulong? PendingAllocationSize { get; set; }
            
            /// <summary>
            /// Указывает, что файл помечен для удаления и должен быть удален при закрытии handle
            /// </summary>
            public bool IsMarkedForDeletion { get; set; }

            /// <summary>
            /// Идентификатор серверной блокировки, если файл открыт для записи или Office-разрешений чтения.
            /// </summary>
            public Guid? ServerLockId { get; set; }

            /// <summary>
            /// Этот хэндл учитывается в WriteHandleRefCount (решение — в Create/CreateEx с тем же путём, что и в SetInformation/Close).
            /// </summary>
            public bool ContributesToWriteRefCount { get; set; }

            /// <summary>Декремент RefCount уже выполнен для этого FileContext.</summary>
            public bool WriteRefCountReleased { get; set; }

            /// <summary>
            /// Only the pending values that were set override the matching fields, and null values
            /// leave fileInfo as it is. The parameter is passed by ref, so the changes reach the
            /// caller's FileInfo.
            /// </summary>
            public void ApplyPendingMetadata(ref FileInfo fileInfo)
            {
                if (PendingFileAttributes.HasValue)
                    fileInfo.FileAttributes = PendingFileAttributes.Value;

                if (PendingCreationTime.HasValue)
                    fileInfo.CreationTime = PendingCreationTime.Value;

                if (PendingLastAccessTime.HasValue)
                    fileInfo.LastAccessTime = PendingLastAccessTime.Value;

                if (PendingLastWriteTime.HasValue)
                    fileInfo.LastWriteTime = PendingLastWriteTime.Value;

                if (PendingChangeTime.HasValue)
                    fileInfo.ChangeTime = PendingChangeTime.Value;

                if (PendingFileSize.HasValue)
                    fileInfo.FileSize = PendingFileSize.Value;

                if (PendingAllocationSize.HasValue)
                    fileInfo.AllocationSize = PendingAllocationSize.Value;
            }

            public void Dispose()
            {
                // Ничего не делаем - хэндлеры не освобождаем
                // Хэндлеры должны оставаться открытыми до закрытия файла ОС
            }
        }
    }
}
