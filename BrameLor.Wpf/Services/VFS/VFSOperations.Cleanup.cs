using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Fsp;
using Fsp.Interop;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// Операции с виртуальной файловой системой для WinFsp
    /// </summary>
    internal partial class VFSOperations : FileSystemBase, IDisposable
    {
        /// <summary>
        /// Called when a handle closes. Branches are exclusive and checked in order: temporary
        /// file, marked for deletion, kernel delete flag, then the lock release and upload path.
        /// Any exception is logged and never rethrown, so the kernel always sees the close
        /// complete.
        /// </summary>
        public override void Cleanup(Object FileNode0, Object FileDesc, String FileName, UInt32 Flags)
        {
            try
            {
                _logger.LogDebug("Cleanup: {FileName}, Flags: {Flags:X}",
                    (FileNode0 as FileContext)?.FileName ?? FileName, Flags);

                if (FileNode0 is not FileContext context)
                {
                    // Without a FileContext there is no state to finalize, so nothing is done.
                    return;
                }

                _logger.LogDebug("🧹 Cleanup: Контекст файла найден для {FileName}, Flags: {Flags}",
                    context.FileName, Flags);

                // Инвалидируем L0 кэш при закрытии файла.
                // Без этого TryGetL0MetadataCached вернёт устаревшие метаданные до истечения TTL.
                _l0MetadataCache.TryRemove(context.FileName, out _);

                // ===== БЫСТРАЯ ОБРАБОТКА LOCAL ФАЙЛОВ =====
                if (TemporaryFileDetector.IsTemporaryFile(context.FileName))
                {
                    // Temporary files live only in memory, so none of the steps below makes a
                    // server call for them.
                    var localCategory = TemporaryFileDetector.GetTemporaryFileCategory(context.FileName);
                    var fileName = Path.GetFileName(context.FileName);
                    var fileExt = Path.GetExtension(fileName);
                    var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

                    _logger.LogInformation("⚡ Cleanup: Локальный временный файл [{Category}]: {FileName}, Flags={Flags:X}, IsMarkedForDeletion={IsMarked}",
                        localCategory, context.FileName, Flags, context.IsMarkedForDeletion);

                    // Удаление локального файла ТОЛЬКО когда ядро/приложение явно запросило удаление:
                    // флаг CleanupDelete (0x01) или IsMarkedForDeletion (явный SetDelete)
                    if (context.IsMarkedForDeletion || (Flags & CleanupDelete) != 0)
                    {
                        _logger.LogInformation("⚡ Cleanup: Удаление локального временного файла [{Category}] (Flags={Flags:X}): {FileName}",
                            localCategory, Flags, context.FileName);

                        // БЫСТРЫЙ путь: удаляем из памяти БЕЗ серверных вызовов

                        // 1. Удаляем буфер записи
                        if (_writeBuffers.TryRemove(context.FileName, out var writeBuffer))
                        {
                            _logger.LogTrace("🧹 Очищен буфер записи для локального файла: {FileName}", context.FileName);
                        }

                        // 2. Удаляем данные из памяти (_localFileData)
                        if (_localFileData.TryRemove(context.FileName, out var localFile))
                        {
                            _logger.LogDebug("🧹 Удалены данные из памяти: {FileName}, размер={Size} байт",
                                context.FileName, localFile.Length);
                        }

                        // 3. Удаляем метаданные
                        if (_localFileMetadata.TryRemove(context.FileName, out _))
                        {
                            _logger.LogTrace("🧹 Метаданные удалены из памяти: {FileName}", context.FileName);
                        }

                        _logger.LogInformation("⚡ Удаление локального файла завершено [{Category}]: {FileName}",
                            localCategory, context.FileName);

                        // Уведомляем Explorer об удалении файла и изменении папки
                        try
                        {
                            // A notify failure is only logged, because the in-memory data has
                            // already been removed and the delete must still count as done.
                            NotifyOfChange(NotifyAction.NotifyDel, context.FileName);
                            var dirName = Path.GetDirectoryName(context.FileName);
                            if (!string.IsNullOrEmpty(dirName))
                                NotifyOfChange(NotifyAction.NotifyMod, dirName, true);
                        }
                        catch (Exception notifyEx)
                        {
                            _logger.LogWarning(notifyEx, "⚠️ Cleanup: Ошибка NotifyOfChange для временного файла {File}", context.FileName);
                        }
                        // Called on both temporary paths, whether the file was deleted or kept, so
                        // a lock held for the path is not left behind.
                        TryReleaseOwnerLockOnTempCleanup(context.FileName);
                        return;
                    }

                    // ВАЖНО: НЕ удаляем файл при закрытии! Временный файл сохраняется в памяти
                    // для чтения при записи. Файл будет удален при явном DeleteFile.
                    _logger.LogDebug("🔒 Cleanup: файл [{Category}] остается в памяти (CleanupDelete НЕ установлен, Flags={Flags:X}): {FileName}",
                        localCategory, Flags, context.FileName);

                    // Удаляем только буфер записи
                    if (_writeBuffers.TryRemove(context.FileName, out var wb))
                    {
                        _logger.LogTrace("🧹 Очищен буфер записи (файл остается в памяти): {FileName}", context.FileName);
                    }
                    TryReleaseOwnerLockOnTempCleanup(context.FileName);
                    return;
                }
                // ===== КОНЕЦ БЫСТРОЙ ОБРАБОТКИ LOCAL =====

                // Если файл помечен для удаления через SetDelete
                if (context.IsMarkedForDeletion)
                {
                    _logger.LogInformation("🗑️ Cleanup: Файл помечен для удаления через SetDelete: {FileName}", context.FileName);

                    // Выполняем реальное удаление (синхронный wait — async void запрещён в FSP callbacks)
                    try
                    {
                        // Blocks on DeleteItemAsync because the callback cannot be async. A failed
                        // delete is logged and Cleanup still returns, so the close is not failed
                        // by a server error.
                        Task.Run(() => DeleteItemAsync(context.FileName)).GetAwaiter().GetResult();
                        _logger.LogDebug("✅ Cleanup: Файл успешно удален: {FileName}", context.FileName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "💥 Cleanup: Ошибка удаления файла {FileName}", context.FileName);
                    }
                    return;
                }

                // CleanupDelete (0x01) ставит ядро — удаляем файл и без явного SetDelete.
                if ((Flags & CleanupDelete) != 0)
                {
                    _logger.LogInformation("Deleting file: {FileName}", context.FileName);
                    try
                    {
                        // Same blocking delete as the SetDelete branch. It handles delete-on-close
                        // requested through the flag alone.
                        Task.Run(() => DeleteItemAsync(context.FileName)).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Cleanup: Ошибка синхронного удаления {FileName}", context.FileName);
                    }
                    return;
                }

                TryReleaseWriteHandleServerLock(context, "Cleanup");
                // Takes the fallback path only when this handle has not already given up its write
                // reference and counts toward the write reference count. The lock is
                // released only when the decrement reaches zero, that is, when no write handle is
                // left on the path.
                if (!context.WriteRefCountReleased && context.ContributesToWriteRefCount)
                {
                    // Последний write-handle закрыт — освободить блокировку из _serverLocksByPath.
                    // Защита от гонки через TryClaimLockIdForRelease.
                    if (_serverLocksByPath.TryGetValue(context.FileName, out var se) &&
                        DecrementWriteHandleRefCount(context.FileName) == 0)
                    {
                        // Claiming the LockId before unlocking means only one thread sends the
                        // unlock for a given lock.
                        if (se.TryClaimLockIdForRelease(out var fallbackLockId))
                        {
                            try
                            {
                                // Runs the unlock on the thread pool and blocks on Result, because
                                // the callback is synchronous. Only a true result removes the map
                                // entry; false or an exception puts the claimed LockId back so a
                                // later close can retry.
                                if (Task.Run(async () => await _fileSystemHandler.UnlockFileAsync(context.FileName, fallbackLockId)).Result)
                                {
                                    _serverLocksByPath.TryRemove(context.FileName, out _);
                                    _logger.LogInformation("🔓 Cleanup fallback: блокировка снята через _serverLocksByPath для {FileName}, LockId={LockId}",
                                        context.FileName, fallbackLockId);
                                }
                                else
                                {
                                    se.RestoreLockIdIfEmpty(fallbackLockId);
                                    _logger.LogWarning("⚠️ Cleanup fallback: unlock не удался, LockId восстановлен: {FileName}", context.FileName);
                                }
                            }
                            catch (Exception ex)
                            {
                                se.RestoreLockIdIfEmpty(fallbackLockId);
                                _logger.LogWarning(ex, "⚠️ Cleanup fallback: ошибка при разблокировке {FileName}", context.FileName);
                            }
                        }
                        else
                        {
                            // LockId уже захвачен другим потоком. Уберём stale map entry — файл закрыт.
                            _serverLocksByPath.TryRemove(context.FileName, out _);
                        }
                    }
                }

                // Ленивый upload: загружаем при закрытии файла, если есть буфер записи или ожидающий PUT
                // ВАЖНО: нельзя полагаться только на _writeBuffers — путь может жить
                // только в pending-данных, а буфер отсутствует.
                var hasWriteBuffer = _writeBuffers.ContainsKey(context.FileName);
                var hasPendingFile = _fileSystemHandler.HasPendingFile(context.FileName);

                if (hasWriteBuffer || hasPendingFile)
                {
                    _logger.LogInformation("🧹 Cleanup: Финализация записи для {FileName} (writeBuffer={HasWB}, pendingFile={HasPF})",
                        context.FileName, hasWriteBuffer, hasPendingFile);

                    // Шаг 1: FlushWriteBuffer сбросит данные в pending файл
                    FlushWriteBuffer(context.FileName);

                    // Очищаем expected size после flush
                    _expectedFileSizes.TryRemove(context.FileName, out _);

                    // Сохраняем флаг ДО NotifyFileClosedAsync, т.к. он удаляет pending файл
                    var hadPendingUpload = _fileSystemHandler.HasPendingFile(context.FileName);

                    // Заполняем _readCache ДО upload'а данными pending файла.
                    if (hadPendingUpload &&
                        _fileSystemHandler.TryGetPendingFileData(context.FileName, out var beforeUploadData) &&
                        beforeUploadData is { Length: > 0 })
                    {
                        // Seeds the read cache with the bytes about to be uploaded. The total size
                        // grows by the same length, for example by 4096 for a 4096-byte file.
                        _readCache[context.FileName] = beforeUploadData;
                        Interlocked.Add(ref _readCacheTotalSize, beforeUploadData.Length);
                        _readCacheAccessTime[context.FileName] = DateTime.UtcNow;
                        _logger.LogTrace("📦 _readCache заполнен перед upload (ChunkedBuffered): {FileName}, {Size:N0} байт",
                            context.FileName, beforeUploadData.Length);
                    }
                    // Шаг 2: Загружаем на сервер синхронно (кеширование внутри NotifyFileClosedAsync)
                    _fileSystemHandler.NotifyFileClosedAsync(context.FileName).Wait();

                    // Шаг 3: Очищаем буфер
                    _writeBuffers.TryRemove(context.FileName, out _);
                    // Removed again because the upload may have set an expected size after the
                    // first removal.
                    _expectedFileSizes.TryRemove(context.FileName, out _);

                    // NotifyOfChange только если был upload
                    if (hadPendingUpload)
                    {
                        // Не блокируем Cleanup — уведомление Explorer в фоне
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                NotifyOfChange(NotifyAction.NotifyMod, context.FileName);
                                var dirName = Path.GetDirectoryName(context.FileName);
                                if (!string.IsNullOrEmpty(dirName))
                                {
                                    NotifyOfChange(NotifyAction.NotifyMod, dirName);
                                }
                            }
                            catch (Exception notifyEx)
                            {
                                _logger.LogWarning(notifyEx, "Cleanup: Ошибка NotifyOfChange после upload {FileName}", context.FileName);
                            }
                        });
                    }

                    // Очищаем кеш чтения только для этого файла
                    RemoveFromReadCache(context.FileName);
                    _logger.LogDebug("🧹 Cleanup: Финализация завершена для {FileName}", context.FileName);
                }
                else
                {
                    // Нет данных для записи - очищаем только кеш чтения
                    RemoveFromReadCache(context.FileName);
                    _logger.LogDebug("🧹 Cleanup: Нет данных для записи, _readCache очищен для {FileName}", context.FileName);
                }

                // Очищаем состояние записи пути при закрытии файла.
                _fileSystemHandler.ClearPathWriteState(context.FileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to cleanup file: {FileName}", FileName);
                // ClearPathWriteState в случае ошибки Cleanup — иначе устаревшее состояние записи
                // влияет на будущие операции. Метод идемпотентен.
                try
                {
                    // Falls back to the FileName argument when the node is not a FileContext.
                    // Write state is cleared even after a failure, so stale state does not affect
                    // later opens of the path.
                    var nodeName = (FileNode0 as FileContext)?.FileName ?? FileName;
                    if (!string.IsNullOrEmpty(nodeName))
                        _fileSystemHandler.ClearPathWriteState(nodeName);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogDebug(cleanupEx, "Cleanup: ClearPathWriteState после ошибки {FileName}", FileName);
                }
            }
        }

        /// <summary>
        /// Allows every delete for a valid context. The actual removal happens later in Cleanup,
        /// through SetDelete or the CleanupDelete flag.
        /// </summary>
        public override Int32 CanDelete(Object FileNode0, Object FileDesc, String FileName)
        {
            try
            {
                if (FileNode0 is not FileContext)
                {
                    _logger.LogError("❌ CanDelete: Invalid file context for {FileName}", FileName);
                    return STATUS_INVALID_PARAMETER;
                }

                _logger.LogInformation("🔍 CanDelete: Проверка возможности удаления {FileName}", FileName);

                return 0; // STATUS_SUCCESS - разрешить удаление
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ CanDelete: Ошибка при проверке возможности удаления {FileName}", FileName);
                // Signed NTSTATUS value. unchecked is needed because the constant is outside the
                // Int32 range.
                return STATUS_UNSUCCESSFUL;
            }
        }
    }
}
