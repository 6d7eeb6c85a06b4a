/*
 * Turns the virtual drive's write, create-file and create-directory requests into calls to the VFS
 * API and keeps the local caches consistent with the route each write takes. For each chunk,
 * WriteFileAsync either accumulates it in a pending full-file buffer to be sent later, streams it
 * at its offset, sends a short patch at the start of the file, or lets the sync strategy choose
 * between delta sync and full transfer. Afterwards it updates or invalidates the file cache to
 * match that route. The write path shares state with the rest of the class through the path-keyed
 * dictionaries _pendingFullFile, _expectedFileSizes, _truncatedPaths and _deltaBaseByPath.
 * CreateFileAsync and CreateDirectoryAsync normalize the path, refuse anything with fewer than two
 * segments, POST to the create endpoint and invalidate the parent listing. Every method reports
 * its outcome, including failures, through OnFileOperationCompleted, and rethrows errors to the
 * caller.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Models;
using BrameLor.Application.VFS.Common.Interfaces;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Обработчик файловых операций для VFS драйвера
/// Преобразует операции Windows в HTTP-запросы к VFS API
/// Расширен Delta Sync для оптимизации трафика
/// </summary>
public partial class FileSystemHandler : IFileSystemHandler
{
    /// <summary>Записать данные в файл</summary>
    public async Task<int> WriteFileAsync(string virtualPath, byte[] data, long offset, bool bypassInPlaceGate = false)
    {
        // The elapsed time is passed to OnFileOperationCompleted on every exit, including the
        // early returns and the catch block, so it must start before any other work.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _logger.LogTrace("FileSystemHandler: WriteFile для {VirtualPath}, offset: {Offset}, length: {Length}, bypassInPlaceGate={Bypass}",
                virtualPath, offset, data.Length, bypassInPlaceGate);

            // Ключи pending/expected/truncate резолвим через case-insensitive резолвер,
            // чтобы все словари ссылались на один и тот же путь независимо от регистра.
            var pendingKey = ResolveExistingPathKey(_pendingFullFile, virtualPath);
            // Only pendingKey is reassigned later, to virtualPath, when a new buffer is created.
            // expectedKey and truncateKey keep the resolved key for the whole call.
            var expectedKey = ResolveExistingPathKey(_expectedFileSizes, virtualPath);
            var truncateKey = ResolveExistingPathKey(_truncatedPaths, virtualPath);

            // 0) Расширяем pending-буфер, если запись выходит за его границу.
            bool pendingTruncated = _truncatedPaths.ContainsKey(truncateKey);
            // The growth check runs before any server call. It receives the truncate flag so that,
            // for a truncated file, it can report that a chunk past the end should be dropped
            // instead of grown into.
            var growResult = TryGrowPendingToFit(pendingKey, offset, data.Length, pendingTruncated);

            // Only Overflow and TruncateDrop cause an early exit here. Any other result falls
            // through to the normal routing below.
            if (growResult == PendingGrowResult.Overflow)
            {
                // Overflow-spill: pending с данными, но запись превысила MaxPendingFileSize.
                // Выгружаем накопленный префикс на сервер, затем дописываем чанк по offset.
                if (_pendingFullFile.TryGetValue(pendingKey, out var stalePending) &&
                    stalePending != null && stalePending.Length > 0)
                {
                    // The count returned by the spill becomes the method's result. Returning here
                    // skips both route selection and the cache update at the end.
                    int overflowCount = await SpillPendingPrefixThenChunkedWriteAsync(
                        virtualPath, stalePending, data, offset);
                    OnFileOperationCompleted(FileOperationType.Write, virtualPath, true, sw.Elapsed, null,
                        $"ChunkedWrite, {overflowCount} bytes");
                    _logger.LogTrace("FileSystemHandler: WriteFile overflow-spill для {VirtualPath}, записано {Count} байт",
                        virtualPath, overflowCount);
                    // No cache invalidation happens on this path, because the method exits before
                    // the fileId-based cache block.
                    return overflowCount;
                }
                // Overflow без буфера — fail-fast, чтобы не потерять данные молча.
                throw new InvalidOperationException(
                    $"Overflow pending без буфера для '{virtualPath}' (offset={offset}, chunk={data.Length}).");
            }

            // The full chunk length is reported as written, so the caller sees the chunk accepted
            // even though none of its bytes are kept.
            if (growResult == PendingGrowResult.TruncateDrop)
            {
                // После truncate чанк за концом файла отбрасывается без ошибки.
                OnFileOperationCompleted(FileOperationType.Write, virtualPath, true, sw.Elapsed, null,
                    $"ChunkedBuffered, {data.Length} bytes (drop past EOF after truncate)");
                // As on the overflow path, this return skips the cache block.
                return data.Length;
            }

            // If a buffer already exists for the path, possibly just grown above, the chunk goes
            // into it with clamping. isChunkedWrite then becomes true, and the chunk is buffered
            // with no HTTP call.
            if (_pendingFullFile.TryGetValue(pendingKey, out var pendingBuf))
                CopyChunkIntoPendingClamped(pendingBuf!, data, offset);
        
            // Пытаемся получить fileId из метаданных через сервер
            var fileId = await GetFileIdFromPathAsync(virtualPath);
            
            // This is recomputed after the copy above, so a buffer that existed before this call
            // already counts as a chunked write.
            bool isChunkedWrite = _pendingFullFile.ContainsKey(pendingKey);
            bool isTruncated = _truncatedPaths.ContainsKey(truncateKey);
            
            // 1в) In-place gate: для существующего файла, который перезаписывается частично,
            // засеиваем pending содержимым с сервера и копим чанки до Close.
            if (!isChunkedWrite && !isTruncated && fileId.HasValue)
            {
                // The gate needs the current file size. Server metadata is used first, and a
                // missing entry counts as size 0.
                var fileInfoForGate = await GetFileInfoAsync(virtualPath);
                var existingSize = fileInfoForGate?.Size ?? 0;
                if (existingSize <= 0)
                {
                    // When the server reports no size, the length of the locally cached upload
                    // base is used instead. This keeps an empty-looking file with a cached copy
                    // from being treated as new.
                    var cachedForSize = await _cacheService.GetLocalFileForUploadDeltaAsync(fileId.Value);
                    if (cachedForSize != null && cachedForSize.Length > 0)
                        existingSize = cachedForSize.Length;
                }
                // Условие in-place: первый чанк (offset=0) на существующем файле, который
                // перезаписывает файл целиком, либо Atomic Save с bypassInPlaceGate=true.
                bool isInPlaceCandidate =
                    offset == 0 && existingSize > 0 &&
                    (data.Length >= existingSize || bypassInPlaceGate);
                // A buffer seeded from the server is only allowed when the existing file is
                // non-empty and fits within MaxPendingFileSize.
                bool pendingInPlaceOk = existingSize > 0 && existingSize <= MaxPendingFileSize;
                // A candidate with bypass set is only logged here. It skips seeding below because
                // isInPlaceCandidate is true. Example: with bypass, a 10-byte chunk at offset 0
                // over a 1000-byte file still takes the normal path.
                if (bypassInPlaceGate && isInPlaceCandidate)
                {
                    _logger.LogInformation(
                        "In-place gate bypassed (Atomic Save): {Path}, existingSize={Existing:N0}, chunk size={Chunk:N0} @0 → FullTransfer/DeltaSync",
                        virtualPath, existingSize, data.Length);
                }
                // Если чанк покрывает весь существующий файл, seed с сервера не нужен —
                // такой чанк идёт обычным путём через DetermineSyncMethodAsync.
                if (pendingInPlaceOk && !isInPlaceCandidate)
                {
                    // When no size was announced at Open, preExpectedSize stays 0, so the server
                    // size alone sets the base target.
                    _expectedFileSizes.TryGetValue(expectedKey, out var preExpectedSize);
                    // The target is the larger of the server size and the size announced at Open,
                    // extended when the chunk ends past that end. Example: existing 1000,
                    // expected 0, offset 1200, chunk 100 gives a target of 1300.
                    var targetSize = Math.Max(existingSize, preExpectedSize);
                    if (offset + data.Length > targetSize)
                        targetSize = offset + data.Length;

                    // If seeding fails or the target exceeds the limit, nothing is buffered and
                    // the chunk continues to the later routes. Example: existing 1000, chunk of
                    // 400 at offset 0, no bypass: not a candidate because 400 < 1000, so a
                    // 1000-byte buffer is seeded.
                    if (targetSize > 0 && targetSize <= MaxPendingFileSize &&
                        await TryCreatePendingWithSeedAsync(virtualPath, fileId, targetSize, useSeed: true))
                    {
                        // TryCreatePendingWithSeedAsync is given virtualPath, so the new buffer is
                        // stored under that exact key. It must be read back with the same key.
                        pendingKey = virtualPath;
                        // The chunk is copied over the seeded server content, so bytes outside the
                        // chunk keep their server values until Close.
                        CopyChunkIntoPendingClamped(_pendingFullFile[pendingKey], data, offset);
                        isChunkedWrite = true;
                        _logger.LogInformation(
                            "In-place gate: _pendingFullFile для {Path}, existingSize={Existing:N0}, targetSize={Target:N0}, chunk offset={Offset:N0}, size={Chunk:N0} (без HTTP до Close)",
                            virtualPath, existingSize, targetSize, offset, data.Length);
                    }
                }
            }

            // 1б) Chunked write: pending ещё не создан, но при Open известен размер больше
            // первого чанка — создаём pending размером expectedSize (или до конца чанка, если он
            // выходит за expectedSize) и копим чанки до Close.
            // Seed с сервера включается только если ShouldUsePendingSeedAsync это разрешает
            // и файл не был усечён при открытии.
             if (!isChunkedWrite && _expectedFileSizes.TryGetValue(expectedKey, out var expectedSize) && expectedSize > data.Length && expectedSize <= MaxPendingFileSize)
             {
                 // По умолчанию seed выключен.
                 bool seed = false;
                 // This block is reached only with no buffer yet, an announced size larger than
                 // this chunk, and that size within the limit. Seeding is off for new or truncated
                 // files and otherwise depends on ShouldUsePendingSeedAsync.
                 if (fileId.HasValue && !isTruncated)
                     seed = await ShouldUsePendingSeedAsync(fileId.Value, virtualPath);
                 // The buffer size is the larger of the announced size and the chunk's end.
                 // Example: expected 5000 with a 1000-byte chunk at 4500 gives a 5500-byte buffer,
                 // and with the chunk at 0 it gives 5000.
                 if (await TryCreatePendingWithSeedAsync(virtualPath, fileId, Math.Max(expectedSize, offset + data.Length), useSeed: seed))
                 {
                     // The key switches to virtualPath for the same reason as in the in-place
                     // gate: that is where TryCreatePendingWithSeedAsync stored the buffer.
                     pendingKey = virtualPath;
                     CopyChunkIntoPendingClamped(_pendingFullFile[pendingKey], data, offset);
                     // From here the chunk takes the ChunkedBuffered route, and later create-grow
                     // and routing steps are skipped.
                     isChunkedWrite = true;
                     _logger.LogInformation("Chunked write: _pendingFullFile для {Path}, expectedSize={Expected:N0}, первый чанк offset={Offset:N0}, size={Chunk:N0}, seeded={Seeded}", virtualPath, expectedSize, offset, data.Length, seed);
                 }
             }

            // 1г) Create-grow pending: файл на сервере пустой и размер при Open неизвестен —
            // создаём pending до конца чанка, чтобы на Close отправить полный файл.
            if (!isChunkedWrite && !isTruncated && !bypassInPlaceGate && fileId.HasValue && !ContainsPathKeyed(_expectedFileSizes, virtualPath))
            {
                // The size is fetched again because the in-place gate may not have run for this
                // chunk, for example when bypassInPlaceGate is set.
                var growForEof = await GetFileInfoAsync(virtualPath);
                var currentSizeForGrow = growForEof?.Size ?? 0L;
                // Create-grow applies only when the server reports size 0 or has no metadata,
                // since a null result counts as 0.
                if (currentSizeForGrow == 0)
                {
                    // The buffer ends exactly at the chunk's end. Example: offset 0 with 4096
                    // bytes gives a 4096-byte buffer, and later chunks grow it through
                    // TryGrowPendingToFit.
                    var eofAfterChunk = offset + data.Length;
                    if (eofAfterChunk > 0 && eofAfterChunk <= MaxPendingFileSize)
                    {
                        // A buffer may already exist under the resolved key. In that case nothing
                        // new is created and the existing buffer is reused.
                        if (!_pendingFullFile.ContainsKey(pendingKey))
                        {
                            var seedOk = await TryCreatePendingWithSeedAsync(virtualPath, fileId, eofAfterChunk, useSeed: false);
                            // If allocation fails, only a warning is logged. The check below then
                            // finds no buffer and the chunk falls through to the direct routes.
                            if (!seedOk)
                            {
                                _logger.LogWarning("Create grow pending: не удалось выделить буфер {Size:N0} для {Path}", eofAfterChunk, virtualPath);
                            }
                            else
                                pendingKey = virtualPath;
                        }

                        // This is checked again because the creation attempt above may have
                        // failed.
                        if (_pendingFullFile.ContainsKey(pendingKey))
                        {
                            CopyChunkIntoPendingClamped(_pendingFullFile[pendingKey], data, offset);
                            isChunkedWrite = true;
                            _logger.LogInformation(
                                "Create grow pending: _pendingFullFile для {Path}, offset={Offset:N0}, chunk={Chunk:N0} (без HTTP до Close)",
                                virtualPath, offset, data.Length);
                        }
                    }
                }
            }
            
            // Both variables are assigned on every branch below. syncMethodName also selects the
            // cache branch: the value PatchAtStart forces invalidation.
            int bytesWritten;
            string syncMethodName;

            // A buffered chunk reports its full length as written without any server call. The
            // whole file is sent later from the buffer.
            if (isChunkedWrite)
            {
                // Чанки накапливаем в буфере, отправка отложена до Close
                bytesWritten = data.Length;
                syncMethodName = "ChunkedBuffered";
                _debugConsoleService.AddMessage(DebugMessageCategory.FileUpload,
                    $"{System.IO.Path.GetFileName(virtualPath)}: ChunkedBuffered offset={offset:N0}, size={data.Length:N0} (отправка отложена)");
                _logger.LogInformation(
                    "FileSystemHandler: {VirtualPath} -> ChunkedBuffered offset={Offset:N0}, size={Size:N0} (отправка отложена до Close)",
                    virtualPath, offset, data.Length);
            }
            else if (offset > 0)
            {
                // Нет pending (seed не применим)
                bytesWritten = await WriteFileStreamingAsync(virtualPath, data, offset, true);
                // This label marks a chunk at a positive offset that was written straight to the
                // server at its offset. Because offset > 0, the cache block below invalidates the
                // cache instead of storing this partial data.
                syncMethodName = "ChunkedWrite";
                _debugConsoleService.AddMessage(DebugMessageCategory.FileUpload,
                    $"{System.IO.Path.GetFileName(virtualPath)}: ChunkedWrite offset={offset:N0}, size={data.Length:N0}");
                _logger.LogInformation(
                    "FileSystemHandler: {VirtualPath} -> ChunkedWrite offset={Offset:N0}, size={Size:N0}",
                    virtualPath, offset, data.Length);
            }
            else
            {
                // Fail-closed: частичная запись @0 без fileId при наличии локальных следов
                // pending/expected/delta/truncate не отправляется как полный файл.
                if (!bypassInPlaceGate && !fileId.HasValue && data.Length > 0)
                {
                    // This check applies only to a non-empty chunk at offset 0 with no fileId and
                    // no bypass. Any local trace of pending, expected, delta or truncate state for
                    // the path blocks sending it as a complete new file.
                    var hasLocalWriteEvidence =
                        ContainsPathKeyed(_pendingFullFile, virtualPath) ||
                        ContainsPathKeyed(_expectedFileSizes, virtualPath) ||
                        ContainsPathKeyed(_deltaBaseByPath, virtualPath) ||
                        ContainsPathKeyed(_truncatedPaths, virtualPath);
                    if (hasLocalWriteEvidence)
                    {
                        _logger.LogError("Fail-closed: отказ частичного Write @0 без fileId для {Path}, size={Size:N0} (есть локальные следы pending/expected/delta/truncate). Не шлём FullTransfer.", virtualPath, data.Length);
                        // The exception reaches the catch block, which logs it, reports a failed
                        // Write and rethrows it to the caller.
                        throw new InvalidOperationException($"Fail-closed: partial Write @0 without fileId refused for '{virtualPath}' (size={data.Length}).");
                    }
                }

                // existingSize stays 0 without a fileId, so a write to a new file can never be
                // judged a partial patch.
                long existingSize = 0L;
                if (fileId.HasValue)
                {
                    var existingFile = await GetFileInfoAsync(virtualPath);
                    existingSize = existingFile?.Size ?? 0L;
                    // As in the in-place gate, a zero server size falls back to the cached upload
                    // base length.
                    if (existingSize <= 0)
                    {
                        var cachedForSize = await _cacheService.GetLocalFileForUploadDeltaAsync(fileId.Value);
                        if (cachedForSize != null && cachedForSize.Length > 0)
                            existingSize = cachedForSize.Length;
                    }
                }
                // expectedSizeFromOpen is 0 when no size was announced, and that makes
                // truncateCoversEof false.
                _expectedFileSizes.TryGetValue(expectedKey, out var expectedSizeFromOpen);
                // An empty chunk is never treated as a patch; it always goes through the sync
                // strategy.
                bool isEmptyTailUpload = data.Length == 0;
                // Example: the file was truncated at Open with an announced size of 2000, and this
                // chunk is 2000 bytes, so it replaces the file in full even though the server copy
                // may be larger.
                bool truncateCoversEof = isTruncated &&
                                         expectedSizeFromOpen > 0 &&
                                         data.Length >= expectedSizeFromOpen;

                // Короткий патч @0 на существующем файле (чанк меньше файла) уходит как
                // PatchAtStart без ExpectedHash — сервер накладывает байты поверх, хвост сохраняется.
                bool verdictDirty =
                    !(bypassInPlaceGate || isEmptyTailUpload || truncateCoversEof) &&
                    existingSize > 0 &&
                    data.Length < existingSize;

                // Example: existing 1000 and chunk 300 with no bypass, truncate or empty tail
                // gives PatchAtStart of 300 bytes. A 1000-byte chunk instead goes to the sync
                // strategy.
                if (verdictDirty)
                {
                    // Offset 0 is passed explicitly, so the server overlays the chunk on the start
                    // of the file and keeps the rest.
                    bytesWritten = await WriteFileStreamingAsync(virtualPath, data, 0, false);
                    syncMethodName = "PatchAtStart";
                    _debugConsoleService.AddMessage(DebugMessageCategory.FileUpload,
                        $"{System.IO.Path.GetFileName(virtualPath)}: PatchAtStart @0, size={data.Length:N0} (без ExpectedHash)");
                    _logger.LogInformation(
                        "FileSystemHandler: {VirtualPath} -> PatchAtStart @0, chunk={Size:N0}, existing={Existing:N0}",
                        virtualPath, data.Length, existingSize);
                }
                else
                {
                    // Усечённый при Open файл, данные покрывают весь файл — полная замена.
                    if (truncateCoversEof && !bypassInPlaceGate)
                    {
                        // This only logs. The replacement itself goes through the strategy choice
                        // below, like any other full write.
                        _logger.LogInformation(
                            "FileSystemHandler: {VirtualPath} -> FullReplace из-за truncate+coversEof (chunk={Size:N0}, newEof={Expected:N0}, existingOnNas={Existing:N0})",
                            virtualPath, data.Length, expectedSizeFromOpen, existingSize);
                    }

                    // Определяем стратегию синхронизации
                    byte[]? localDeltaBase = null;
                    // A non-empty delta base kept for this path is preferred over the cache. An
                    // empty array counts as no base.
                    if (TryGetPathKeyed(_deltaBaseByPath, virtualPath, out var deltaBase) && deltaBase.Length > 0)
                    {
                        localDeltaBase = deltaBase;
                    }

                    // A base can exist only when there is a fileId. Either the path's delta base
                    // or a non-empty cached upload copy marks it present.
                    var hasCachedBase = false;
                    string deltaReason;
                    if (fileId.HasValue)
                    {
                        if (localDeltaBase != null)
                            hasCachedBase = true;
                        else
                        {
                            var cachedContent = await _cacheService.GetLocalFileForUploadDeltaAsync(fileId.Value);
                            hasCachedBase = cachedContent != null && cachedContent.Length > 0;
                        }
                    }

                    // The strategy sees only the chunk size, the extension, Normal priority and
                    // whether a base exists. Neither the path nor the fileId is passed to it.
                    var syncMethod = await _syncStrategy.DetermineSyncMethodAsync(new FileUpdateContext
                    {
                        FileSize = data.Length,
                        FileType = System.IO.Path.GetExtension(virtualPath),
                        Priority = SyncPriority.Normal,
                        HasCachedBase = hasCachedBase
                    });
                    // The first matching case sets the reason text: the strategy chose delta,
                    // there is no fileId, there is no base, or the strategy chose full transfer by
                    // size.
                    if (syncMethod == SyncMethod.DeltaSync)
                        deltaReason = $"DeltaSync (T(S) предсказание): base={hasCachedBase} (deltaBase={localDeltaBase != null}), " +
                                      $"размер={data.Length:N0} байт";
                    else if (!fileId.HasValue)
                        deltaReason = "FullTransfer: новый файл (нет fileId)";
                    else if (!hasCachedBase)
                        deltaReason = "FullTransfer: нет базового файла в кеше (L1/L2 пусты)";
                    else
                        deltaReason = $"FullTransfer (T(S) предсказание): размер={data.Length:N0} байт";
                    
                    _debugConsoleService.AddMessage(
                        DebugMessageCategory.DeltaSync,
                        System.IO.Path.GetFileName(virtualPath) + ": " + deltaReason);
                    _logger.LogInformation(
                        "FileSystemHandler: {VirtualPath} -> {DeltaReason}",
                        virtualPath, deltaReason);
                    
                    // Выполняем запись
                    if (syncMethod == SyncMethod.DeltaSync)
                    {
                        // Offset is not positive on this branch. The path's delta base is passed
                        // when present and null otherwise.
                        bytesWritten = await WriteFileWithDeltaSyncAsync(virtualPath, data, offset, localDeltaBase);
                    }
                    else
                    {
                        // The full route receives the same chunk and offset as the delta route, so
                        // only the strategy's choice differs between them.
                        bytesWritten = await WriteFileFullAsync(virtualPath, data, offset);
                    }
                    
                    // The enum name becomes the label used in the report and compared in the cache
                    // block below.
                    syncMethodName = syncMethod.ToString();
                }
            }

            // Обновляем кеш если fileId доступен
            // Для записи stream-сценариев (LibreOffice chunked): не кешируем чанк как полный файл
            if (fileId.HasValue)
            {
                // While a buffer is still held for the path, the server copy is stale.
                // Invalidating or caching the chunk here would store partial data as the whole
                // file.
                if (ContainsPathKeyed(_pendingFullFile, virtualPath))
                {
                    // ChunkedBuffered: НЕ инвалидируем метаданные и НЕ кешируем чанк —
                    // файл на сервере ещё старый, полный файл отправится на Close.
                    _logger.LogTrace(
                        "FileSystemHandler: ChunkedBuffered — пропускаем инвалидацию метаданных и кеширование чанка для {VirtualPath}",
                        virtualPath);
                }
                else if (offset > 0 || syncMethodName == "PatchAtStart")
                {
                    // Chunked write без pending (seed не применим) или PatchAtStart:
                    // инвалидация метаданных и файла
                    await _cacheService.InvalidateMetadataAsync(virtualPath);
                    // Both the metadata and the file content are dropped, because the chunk or
                    // patch is only part of the file and must not serve as a full cached copy.
                    await _cacheService.InvalidateFileAsync(fileId.Value);
                    _logger.LogTrace("FileSystemHandler: Chunked write (no pendingFile) — инвалидирован кеш для {VirtualPath}", virtualPath);
                }
                else
                {
                    // Обычная (не chunked) запись: обновляем кеш новыми данными
                    await _cacheService.InvalidateMetadataAsync(virtualPath);
                    // A full write at offset 0 stores the chunk as the file's cached content,
                    // stamped with the current UTC time. This copy becomes the cached base that a
                    // later write can use for delta sync.
                    await _cacheService.SetFileAsync(
                        fileId.Value,
                        data,
                        DateTime.UtcNow,
                        CachePriority.Normal);
                    _logger.LogTrace(
                        "FileSystemHandler: Кеш обновлён новыми данными ({Size} байт) для {VirtualPath} — база для следующего дельта-патча",
                        data.Length, virtualPath);
                }
            }
            
            // The success report carries the route label and the byte count that is returned to
            // the caller.
            OnFileOperationCompleted(FileOperationType.Write, virtualPath, true, sw.Elapsed, null, 
                $"{syncMethodName}, {bytesWritten} bytes");
            
            _logger.LogTrace("FileSystemHandler: WriteFile успешно выполнен для {VirtualPath}, записано {Count} байт",
                virtualPath, bytesWritten);
            
            return bytesWritten;
        }
        catch (Exception ex)
        {
            // Every failure, including the fail-closed and overflow exceptions, is logged and
            // reported as a failed Write before being rethrown unchanged.
            _logger.LogError(ex, "FileSystemHandler: Ошибка в WriteFile для {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.Write, virtualPath, false, sw.Elapsed, ex);
            throw;
        }
    }

    /// <summary>Создать файл</summary>
    public async Task<VirtualFileInfo> CreateFileAsync(string virtualPath, FileAttributes attributes = FileAttributes.Normal)
    {
        // The elapsed time goes into every completion report, including the 409 shortcut and the
        // failure path.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _logger.LogTrace("FileSystemHandler: CreateFile для {VirtualPath}", virtualPath);

            // Определяем, является ли это папкой (Windows передает FileAttributes.Directory когда создается папка)
            var isDirectory = (attributes & FileAttributes.Directory) == FileAttributes.Directory;

            // Backslashes become forward slashes and a single leading slash is ensured. Example:
            // "proj\a.txt" becomes "/proj/a.txt". A null path stays null.
            var normalizedApiPath = virtualPath?.Replace('\\', '/');
            if (!string.IsNullOrWhiteSpace(normalizedApiPath) && !normalizedApiPath.StartsWith("/"))
                normalizedApiPath = "/" + normalizedApiPath.TrimStart('/');

            // КРИТИЧЕСКИ ВАЖНО: ЗАПРЕЩАЕМ создавать что-либо в корне диска (должен быть путь без дополнительных слэшей)
            var pathForCheck = normalizedApiPath?.TrimStart('/');
            // After leading slashes are trimmed, at least one "/" must remain. Example: "/proj"
            // becomes "proj" and is rejected, while "/proj/a.txt" passes. Empty and null paths are
            // rejected too.
            if (string.IsNullOrEmpty(pathForCheck) || 
                !pathForCheck.Contains("/") ||
                pathForCheck.Split('/').Length <= 1)
            {
                // The kind of exception depends on the request: directories get
                // UnauthorizedAccessException and files get InvalidOperationException. Both are
                // logged and reported as failures in the catch block.
                if (isDirectory)
                {
                    _logger.LogWarning("FileSystemHandler: ЗАПРЕЩЕНО создавать папки в корне диска! Путь: {VirtualPath}", virtualPath);
                    throw new UnauthorizedAccessException(
                        "Создание папок в корне диска запрещено.\n\n" +
                        "Для создания папок:\n" +
                        "1. Создайте новый проект в приложении BrameLor\n" +
                        "2. Папки можно создавать только внутри проектов\n\n" +
                        "Путь: " + virtualPath);
                }
                else
                {
                    _logger.LogWarning("FileSystemHandler: ЗАПРЕЩЕНО создавать файлы в корне диска! Путь: {VirtualPath}", virtualPath);
                    throw new InvalidOperationException(
                        "Создание файлов в корне виртуального диска запрещено.\n\n" +
                        "Все файлы должны создаваться внутри проектов.\n" +
                        "Путь: " + virtualPath);
                }
            }

            _logger.LogDebug("FileSystemHandler: CreateFile - attributes: {Attributes}, isDirectory: {IsDirectory}, hasDirectoryFlag: {HasDirectoryFlag}", 
                attributes, isDirectory, (attributes & FileAttributes.Directory) != 0);

            // The normalized path is sent when available and falls back to the raw path otherwise.
            // The Directory attribute flag is also sent as a separate boolean.
            var requestData = new CreateFileRequestDto 
            { 
                VirtualPath = normalizedApiPath ?? virtualPath,
                Attributes = attributes,
                IsDirectory = isDirectory
            };
            
            var jsonContent = JsonSerializer.Serialize(requestData, GetJsonWriteOptions());

            _logger.LogDebug("FileSystemHandler: CreateFile - отправляемый JSON: {Json}", jsonContent);

            var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

            // The request is one POST to the create endpoint, and the response status decides
            // everything that follows.
            var response = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/create", content);
            
            _logger.LogDebug("FileSystemHandler: CreateFile - ответ сервера: StatusCode={StatusCode}, ReasonPhrase={ReasonPhrase}", 
                response.StatusCode, response.ReasonPhrase);
            
            // 409 Conflict - файл уже существует (валидное состояние при CREATE_NEW disposition)
            // Возвращаем существующий файл вместо исключения
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // A 409 status is handled before the success check, so an existing file is
                // returned as a success instead of raising an error.
                _logger.LogInformation("FileSystemHandler: CreateFile - файл уже существует (409 Conflict), получаем существующий: {VirtualPath}", virtualPath);
                var existingFile = await GetFileInfoAsync(normalizedApiPath ?? virtualPath);
                if (existingFile != null)
                {
                    _logger.LogDebug("FileSystemHandler: CreateFile - возвращаем существующий файл: {VirtualPath}, FileId={FileId}", virtualPath, existingFile.FileId);
                    OnFileOperationCompleted(FileOperationType.Create, normalizedApiPath ?? virtualPath, true, sw.Elapsed, null, "File already exists, returning existing");
                    return existingFile;
                }
                
                // If the existing file's metadata cannot be read, the error body is logged and the
                // call fails with InvalidOperationException.
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("FileSystemHandler: CreateFile - файл существует, но не удалось получить метаданные: {ErrorContent}", errorContent);
                throw new InvalidOperationException($"Файл уже существует: {virtualPath}");
            }
            
            // The error body is read only for logging. EnsureSuccessStatusCode then throws for the
            // same response.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("FileSystemHandler: CreateFile - ошибка сервера: {ErrorContent}", errorContent);
            }
            
            response.EnsureSuccessStatusCode();
            
            var responseText = await response.Content.ReadAsStringAsync();
            // The response body is parsed as file metadata and converted to the model that the
            // method returns.
            var fileInfo = JsonSerializer.Deserialize<FileMetadataDto>(responseText, GetJsonReadOptions());
            
            var result = ConvertToVirtualFileInfo(fileInfo!);
            
            // The parent listing is invalidated so that the new entry shows up on the next
            // enumeration.
            await InvalidateParentDirectoryCacheAsync(normalizedApiPath ?? virtualPath);
            
            // КРИТИЧЕСКИ ВАЖНО: Если создается корневая папка проекта обновляем Explorer
            if (isDirectory && IsRootLevelPath(normalizedApiPath ?? virtualPath))
            {
                // For a directory that IsRootLevelPath reports as root level, an extra
                // DirectoryChanged event for "/" with zero duration is raised before the Create
                // event.
                _logger.LogInformation("FileSystemHandler: Создана корневая папка проекта {VirtualPath}, принудительно обновляем Windows Explorer", normalizedApiPath ?? virtualPath);
                OnFileOperationCompleted(FileOperationType.DirectoryChanged, "/", true, TimeSpan.Zero, null, $"Project folder created: {normalizedApiPath ?? virtualPath}");
            }
            
            // The success report uses the normalized path, while the failure report in the catch
            // block uses the raw path.
            OnFileOperationCompleted(FileOperationType.Create, normalizedApiPath ?? virtualPath, true, sw.Elapsed);
            
            _logger.LogTrace("FileSystemHandler: CreateFile успешно выполнен для {VirtualPath}", virtualPath);
            return result;
        }
        catch (Exception ex)
        {
            // The failure is logged, reported with the exception and rethrown unchanged.
            _logger.LogError(ex, "FileSystemHandler: Ошибка в CreateFile для {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.Create, virtualPath, false, sw.Elapsed, ex);
            throw;
        }
    }

    /// <summary>Создать директорию</summary>
    public async Task<VirtualFileInfo> CreateDirectoryAsync(string virtualPath)
    {
        // Times the whole call for the completion report, including the failure path.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _logger.LogTrace("FileSystemHandler: CreateDirectory для {VirtualPath}", virtualPath);
            
            // The path is normalized the same way as in CreateFileAsync: forward slashes and one
            // leading slash.
            var normalizedApiPath = virtualPath?.Replace('\\', '/');
            if (!string.IsNullOrWhiteSpace(normalizedApiPath) && !normalizedApiPath.StartsWith("/"))
                normalizedApiPath = "/" + normalizedApiPath.TrimStart('/');

            var pathForCheck = normalizedApiPath?.TrimStart('/');
            // The same rule applies as in CreateFileAsync, but it always throws
            // UnauthorizedAccessException, since only directories are created here.
            if (string.IsNullOrEmpty(pathForCheck) || 
                !pathForCheck.Contains("/") ||
                pathForCheck.Split('/').Length <= 1)
            {
                _logger.LogWarning("FileSystemHandler: ЗАПРЕЩЕНО создавать папки в корне диска! Путь: {VirtualPath}", virtualPath);
                throw new UnauthorizedAccessException(
                    "Создание папок в корне диска запрещено.\n\n" +
                    "Создавайте папки только внутри проекта.\n" +
                    "Путь: " + virtualPath);
            }

            // The directory flag is forced in both the attributes and the boolean, regardless of
            // any attributes the caller may have set elsewhere.
            var requestData = new CreateFileRequestDto 
            { 
                VirtualPath = normalizedApiPath ?? virtualPath,
                Attributes = FileAttributes.Directory,
                IsDirectory = true
            };
            var content = new StringContent(JsonSerializer.Serialize(requestData, GetJsonWriteOptions()), System.Text.Encoding.UTF8, "application/json");

            // There is no special 409 handling here, so an existing directory ends up as an
            // HttpRequestException from EnsureSuccessStatusCode.
            var response = await _httpClient.PostAsync($"{_vfsApiBaseUrl}/create", content);
            
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("FileSystemHandler: CreateDirectory - ошибка сервера: {ErrorContent}", errorContent);
            }
            
            response.EnsureSuccessStatusCode();
            
            var responseText = await response.Content.ReadAsStringAsync();
            var dirInfo = JsonSerializer.Deserialize<FileMetadataDto>(responseText, GetJsonReadOptions());
            
            var result = ConvertToVirtualFileInfo(dirInfo!);
            
            // Both the parent listing and the new directory's own contents are invalidated, so
            // neither is served from a stale cache.
            await InvalidateParentDirectoryCacheAsync(normalizedApiPath ?? virtualPath);
            await _cacheService.InvalidateDirectoryContentsAsync(normalizedApiPath ?? virtualPath);
            
            // The extra "Directory" note in the report tells directory creation apart from file
            // creation, since both use the Create operation type.
            OnFileOperationCompleted(FileOperationType.Create, normalizedApiPath ?? virtualPath, true, sw.Elapsed, null, "Directory");
            
            _logger.LogTrace("FileSystemHandler: CreateDirectory успешно выполнен для {VirtualPath}", virtualPath);
            return result;
        }
        catch (Exception ex)
        {
            // The error is logged, reported as a failed Create with the raw path and rethrown.
            _logger.LogError(ex, "FileSystemHandler: Ошибка в CreateDirectory для {VirtualPath}", virtualPath);
            OnFileOperationCompleted(FileOperationType.Create, virtualPath, false, sw.Elapsed, ex);
            throw;
        }
    }
}
