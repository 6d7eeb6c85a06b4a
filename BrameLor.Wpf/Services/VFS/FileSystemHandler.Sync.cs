/*
 * Supports the handler's write and sync paths. It decides whether an in-memory pending buffer must
 * be pre-filled with the current file body, and builds that buffer from the cache or the server.
 * It keeps the path-keyed state dictionaries consistent across slash variants and folder deletes,
 * and downloads byte ranges over HTTP with progress events. It also writes files by Octodiff
 * delta, falling back to a full streaming upload. WriteFileWithDeltaSyncAsync resolves the FileId,
 * takes a delta base from the caller or the cache, and diffs with CreateOctodiffPatchAsync. It
 * then sends either the patch or the whole file through WriteFileFullAsync, and records the
 * outcome with RecordActualSyncResult.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Обработчик файловой системы для VFS операций
/// </summary>
public partial class FileSystemHandler : IFileSystemHandler
{
    /// <summary>
    /// Решает, нужно ли при создании pending (full write) подгрузить существующее тело файла
    /// или безопасно начать с чистого нуля.
    ///
    /// Seed не нужен только если сервер сообщает Size = 0 по пути и кэш пуст (GetLocalFileForUploadDeltaAsync = null/пусто).
    /// </summary>
    private async Task<bool> ShouldUsePendingSeedAsync(Guid fileId, string virtualPath)
    {
        // (1) Размер файла по данным сервера.
        var info = await GetFileInfoAsync(virtualPath);
        // A null info counts as size 0, so a path the server does not report behaves like an empty
        // file here.
        var metaSize = info?.Size ?? 0L;

        // (2) Есть ли в кэше готовое тело для delta-синхронизации.
        var cached = await _cacheService.GetLocalFileForUploadDeltaAsync(fileId);
        // Null and zero-length cache bodies are treated alike, so an empty cached file counts as a
        // miss.
        var cacheMiss = cached == null || cached.Length == 0;

        // Only "server says empty and nothing cached" skips the seed. For example, server Size 0
        // with a 5-byte cached body still returns true, and so does server Size 100 with an empty
        // cache.
        if (metaSize == 0 && cacheMiss)
            return false;

        return true;
    }

    /// <summary>
    /// Создаёт pending-буфер размером <paramref name="targetSize"/>; при <paramref name="useSeed"/> предзаполняет его текущим телом файла (из кэша или с сервера).
    /// Если seed не загружен, pending не создаётся.
    /// </summary>
    private async Task<bool> TryCreatePendingWithSeedAsync(string virtualPath, Guid? fileId, long targetSize, bool useSeed)
    {
        // Non-positive sizes and sizes above MaxPendingFileSize are rejected before any allocation
        // or I/O, so a zero-length target never gets a pending buffer.
        if (targetSize <= 0 || targetSize > MaxPendingFileSize)
            return false;

        // Никогда не создаём in-memory pending для chunked-write файлов, даже если есть seed.
        if (ContainsPathKeyed(_chunkedWriteSpillPaths, virtualPath))
        {
            _logger.LogDebug(
                "TryCreatePendingWithSeedAsync: ChunkedWrite-mode для {Path} — pending не создаём", virtualPath);
            // Lookup goes through the variant-tolerant helper, so a spill entry stored as
            // "\docs\a.txt" also blocks "/docs/a.txt". The existing _pendingFullFile entries are
            // left as they are.
            return false;
        }

        // The buffer is allocated at full target size and zero-filled. With useSeed false or a
        // null fileId, the pending file therefore starts as targetSize zero bytes.
        var pendingBuf = new byte[targetSize];

        // При useSeed seed обязателен: если его нет ни в кэше, ни на сервере,
        // pending НЕ создаётся и метод возвращает false.
        if (useSeed && fileId != null)
        {
            // seed stays null if the cache read or the download throws. The catch only logs, so a
            // failed load ends in the fail-closed branch below instead of propagating.
            byte[]? seed = null;
            try
            {
                // Сначала пробуем кэш
                seed = await _cacheService.GetLocalFileForUploadDeltaAsync(fileId.Value);

                // Кэш пуст — загружаем с сервера и сохраняем в кэш
                if (seed == null || seed.Length == 0)
                    seed = await DownloadAndCacheAsync(virtualPath, fileId.Value);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TryCreatePendingWithSeedAsync: не удалось загрузить seed для {Path}, FileId={FileId}", virtualPath, fileId);
            }

            if (seed != null && seed.Length > 0)
            {
                // The copy is clamped to the shorter length. A 1,000-byte seed into a 600-byte
                // target keeps only the first 600 bytes, while a 400-byte seed into a 600-byte
                // target leaves bytes 400–599 as zeros.
                Array.Copy(seed, 0, pendingBuf, 0, Math.Min(seed.Length, pendingBuf.Length));
                _logger.LogDebug("TryCreatePendingWithSeedAsync: seed {SeedLen:N0} байт → pending {Target:N0} для {Path}",
                    seed.Length, targetSize, virtualPath);
            }
            else
            {
                _logger.LogWarning(
                    "TryCreatePendingWithSeedAsync: seed пуст для {Path} — gate/ChunkedBuffered отклонён (fail-closed)",
                    virtualPath);
                // With useSeed and a known fileId, no usable seed means no pending entry, so a
                // zero-filled buffer is never stored in place of real content.
                return false;
            }
        }

        // The indexer overwrites any buffer stored under exactly this key. It uses virtualPath as
        // given, so an entry kept under another slash form of the same path is not replaced.
        _pendingFullFile[virtualPath] = pendingBuf;
        return true;
    }

    /// <summary>
    /// Сбрасывает закэшированный FileId для пути.
    /// </summary>
    private void ForgetKnownFileId(string virtualPath)
    {
        // Blank paths return early instead of reaching the key lookup.
        if (string.IsNullOrWhiteSpace(virtualPath)) return;
        // Removal stops at the first variant key that exists, so only one stored form of the path
        // is dropped.
        if (TryRemovePathKeyed(_knownFileIdsByPath, virtualPath, out _))
            _logger.LogDebug("ForgetKnownFileId: сброшен FileId для {Path}", virtualPath);
    }

    /// <summary>
    /// Drops cached FileIds for a folder and everything beneath it, comparing normalized paths
    /// case-insensitively.
    /// </summary>
    private void ForgetKnownFileIdsUnderPrefix(string folderVirtualPath)
    {
        if (string.IsNullOrWhiteSpace(folderVirtualPath)) return;
        // Normalizing first makes "docs\", "/docs/" and "/docs" the same prefix. The trailing
        // slash is then trimmed, except for the root "/".
        var prefix = NormalizeVirtualPathForKnownId(folderVirtualPath);
        if (prefix.Length > 1 && prefix.EndsWith('/'))
            prefix = prefix.TrimEnd('/');
        // For the root, prefixWithSlash stays "/". Because every normalized key starts with "/",
        // clearing the root drops every known id.
        var prefixWithSlash = prefix.EndsWith('/') ? prefix : prefix + "/";
        // With prefix "/docs" this removes "/docs", "/docs/a.txt" and "docs\b.txt" (normalized to
        // "/docs/b.txt"), but not "/docs2/a.txt": a match needs equality or the "/docs/" prefix.
        // The keys are materialized into a list before removal starts.
        var toRemove = _knownFileIdsByPath.Keys
            .Where(key =>
            {
                var k = NormalizeVirtualPathForKnownId(key);
                return k.StartsWith(prefixWithSlash, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(k, prefix, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
        // Only successful removals are counted, since another thread may remove a key between the
        // snapshot and TryRemove.
        var removed = 0;
        foreach (var key in toRemove)
        {
            // Keys are removed in their stored form, which is why the snapshot keeps the original
            // key rather than the normalized one.
            if (_knownFileIdsByPath.TryRemove(key, out _))
                removed++;
        }

        // Logs only when at least one id was actually dropped.
        if (removed > 0)
            _logger.LogDebug("ForgetKnownFileIdsUnderPrefix: сброшено {Count} ключей под {Prefix}", removed, prefix);
    }

    /// <summary>Вычищает состояние записи для удаляемой папки, чтобы stale path-state не выживал между операциями.</summary>
    private void ClearPathWriteStateUnderPrefix(string folderVirtualPath)
    {
        // A blank folder path leaves all write state untouched.
        if (string.IsNullOrWhiteSpace(folderVirtualPath)) return;
        // Clears spill markers, expected sizes, truncation flags and pending buffers for the
        // folder subtree. The known-FileId map is not touched by this method.
        RemoveMatchingPathKeysUnderPrefix(_chunkedWriteSpillPaths, folderVirtualPath);
        RemoveMatchingPathKeysUnderPrefix(_expectedFileSizes, folderVirtualPath);
        RemoveMatchingPathKeysUnderPrefix(_truncatedPaths, folderVirtualPath);
        RemoveMatchingPathKeysUnderPrefix(_pendingFullFile, folderVirtualPath);
    }

    /// <summary>
    /// Applies the same prefix rule as ForgetKnownFileIdsUnderPrefix to any ConcurrentDictionary
    /// keyed by path, without counting removals.
    /// </summary>
    private static void RemoveMatchingPathKeysUnderPrefix<T>(System.Collections.Concurrent.ConcurrentDictionary<string, T> dict, string folderVirtualPath)
    {
        var prefix = NormalizeVirtualPathForKnownId(folderVirtualPath);
        if (prefix.Length > 1 && prefix.EndsWith('/'))
            prefix = prefix.TrimEnd('/');
        var prefixWithSlash = prefix.EndsWith('/') ? prefix : prefix + "/";
        foreach (var key in dict.Keys
                     .Where(key =>
                     {
                         var k = NormalizeVirtualPathForKnownId(key);
                         return k.StartsWith(prefixWithSlash, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(k, prefix, StringComparison.OrdinalIgnoreCase);
                     })
                     .ToList())
        {
            // Removal runs over the snapshot list and ignores whether each key was still present.
            dict.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Produces the canonical comparison form: trimmed, backslashes turned into forward slashes,
    /// and a leading slash ensured. For example, " docs\a.txt " becomes "/docs/a.txt", while "//x"
    /// is returned unchanged because it already starts with "/".
    /// </summary>
    private static string NormalizeVirtualPathForKnownId(string virtualPath)
    {
        var s = virtualPath.Trim().Replace('\\', '/');
        return s.StartsWith('/') ? s : "/" + s.TrimStart('/');
    }

    /// <summary>Варианты ключа пути для словарей состояния записи: исходный путь и его нормализованные формы.</summary>
    private static IEnumerable<string> EnumeratePathKeyVariants(string virtualPath)
    {
        // The original key comes first, so an exact stored key wins over its normalized forms in
        // every lookup helper.
        yield return virtualPath;
        var slash = NormalizeVirtualPathForKnownId(virtualPath);
        if (!string.Equals(slash, virtualPath, StringComparison.Ordinal))
            yield return slash;
        // Trace for "docs\a.txt": it yields "docs\a.txt", then "/docs/a.txt", then "\docs\a.txt".
        // For "/a/b" only "/a/b" and "\a\b" are yielded, because the slash form equals the input.
        var backslash = slash.Replace('/', '\\');
        if (!string.Equals(backslash, virtualPath, StringComparison.Ordinal) && !string.Equals(backslash, slash, StringComparison.Ordinal))
            yield return backslash;
    }

    /// <summary>Найти существующий ключ в словаре состояния записи; вернуть <paramref name="virtualPath"/>, если не найден.</summary>
    private static string ResolveExistingPathKey<T>(System.Collections.Concurrent.ConcurrentDictionary<string, T> dict, string virtualPath)
    {
        // Returns the first variant already present, so a caller writing with this key updates the
        // existing entry instead of adding a second one under another slash form.
        foreach (var key in EnumeratePathKeyVariants(virtualPath))
        {
            if (dict.ContainsKey(key))
                return key;
        }

        // With no hit, the path as given becomes the key for a new entry.
        return virtualPath;
    }

    /// <summary>Проход `TryGetValue` по вариантам ключа пути.</summary>
    private static bool TryGetPathKeyed<T>(System.Collections.Concurrent.ConcurrentDictionary<string, T> dict, string virtualPath, out T value)
    {
        foreach (var key in EnumeratePathKeyVariants(virtualPath))
        {
            // The first variant found wins; later variants are not checked.
            if (dict.TryGetValue(key, out value))
                return true;
        }

        // On a miss the out value is the type default, and callers must rely on the false return.
        value = default!;
        return false;
    }

    /// <summary>Проход `TryRemove` по вариантам ключа пути.</summary>
    private static bool TryRemovePathKeyed<T>(System.Collections.Concurrent.ConcurrentDictionary<string, T> dict, string virtualPath, out T value)
    {
        foreach (var key in EnumeratePathKeyVariants(virtualPath))
        {
            // Only the first matching variant is removed. Entries under other slash forms of the
            // same path stay in the dictionary.
            if (dict.TryRemove(key, out value))
                return true;
        }

        value = default!;
        return false;
    }

    /// <summary>
    /// Presence test built on the same variant walk as TryGetPathKeyed.
    /// </summary>
    private static bool ContainsPathKeyed<T>(System.Collections.Concurrent.ConcurrentDictionary<string, T> dict, string virtualPath)
        => TryGetPathKeyed(dict, virtualPath, out _);

    /// <summary>
    /// Получает время последнего изменения файла на сервере
    /// </summary>
    private async Task<DateTime> GetServerLastModifiedAsync(string virtualPath)
    {
        try
        {
            var fileInfo = await GetFileInfoAsync(virtualPath);
            // A null info yields the current UTC time, so a path without server info looks as if
            // it was just modified.
            return fileInfo?.LastWriteTime ?? DateTime.UtcNow;
        }
        catch
        {
            // Any failure in the info request also yields the current UTC time instead of an
            // exception.
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Создает патч между старой и новой версией файла
    /// </summary>
    private async Task<byte[]> CreateOctodiffPatchAsync(byte[] oldData, byte[] newData)
    {
        try
        {
            // Hands an incomplete task back to the caller before the byte comparison and diff work
            // begins.
            await Task.Yield();

            // Оптимизация: если оба файла пустые
            if (oldData.Length == 0 && newData.Length == 0)
                return Array.Empty<byte>();

            // Оптимизация: если файлы идентичны
            if (oldData.SequenceEqual(newData))
                return Array.Empty<byte>(); // Возвращаем пустой патч для идентичных файлов

            // All four streams are disposed when the method exits, including on the exception
            // path.
            using var oldStream = new MemoryStream(oldData);
            using var newStream = new MemoryStream(newData);
            using var signatureStream = new MemoryStream();
            using var deltaStream = new MemoryStream();

            // Создаем сигнатуру для старого файла
            var signatureBuilder = new Octodiff.Core.SignatureBuilder();
            var deltaBuilder = new Octodiff.Core.DeltaBuilder();
            var progressReporter = new NullProgressReporter();

            // The signature of the old data is written first, because the delta builder reads the
            // new data against it.
            signatureBuilder.Build(oldStream, new Octodiff.Core.SignatureWriter(signatureStream));
            // Building leaves the signature stream at its end. Without rewinding, the reader would
            // find no signature data.
            signatureStream.Position = 0;
            newStream.Position = 0;

            // Создаем патч между старым и новым файлом
            deltaBuilder.BuildDelta(newStream, new Octodiff.Core.SignatureReader(signatureStream, progressReporter),
                new Octodiff.Core.AggregateCopyOperationsDecorator(new Octodiff.Core.BinaryDeltaWriter(deltaStream)));

            deltaStream.Position = 0;
            var patchData = deltaStream.ToArray();

            // Дополнительная проверка: если патч слишком большой (>=70% от размера файла),
            // лучше отправить файл целиком
            if (patchData.Length >= newData.Length * 0.7)
            {
                // For 1,000 bytes of new data, a patch of 700 bytes or more returns newData
                // itself. WriteFileWithDeltaSyncAsync then sees a "patch" equal to the file size,
                // fails its 80% check and uploads in full.
                return newData; // Возвращаем весь файл вместо патча
            }

            _logger.LogTrace("FileSystemHandler: Создан эффективный патч размером {PatchSize} для файла размером {FileSize}",
                patchData.Length, newData.Length);
            return patchData;
        }
        catch (Exception ex)
        {
            // Any Octodiff failure also returns newData, which leads to the same full-transfer
            // outcome in WriteFileWithDeltaSyncAsync.
            _logger.LogWarning(ex, "FileSystemHandler: Ошибка при создании Octodiff патча, используем fallback");
            // В случае ошибки - возвращаем весь файл
            return newData;
        }
    }

    /// <summary>
    /// Извлекает кусок данных из массива
    /// </summary>
    private static byte[] ExtractDataRange(byte[] data, long offset, int length)
    {
        // A null or empty source yields an empty array regardless of offset and length.
        if (data == null || data.Length == 0)
            return Array.Empty<byte>();

        // The start is clamped into [0, data.Length]. For example, with 10 bytes, offset 8 and
        // length 5: start 8, end min(13, 10) = 10, result 2 bytes. An offset of 12 gives start 10
        // and an empty result.
        var start = Math.Max(0, Math.Min((int)offset, data.Length));
        var end = Math.Min(start + length, data.Length);
        var actualLength = Math.Max(0, end - start);

        // A zero-length result is allocated without a copy.
        var result = new byte[actualLength];
        if (actualLength > 0)
        {
            Array.Copy(data, start, result, 0, actualLength);
        }

        return result;
    }


    /// <summary>
    /// Загружает указанный диапазон данных с сервера
    /// </summary>
    private async Task<byte[]> DownloadFileRangeFromServerAsync(string virtualPath, long offset, int? length)
    {
        // Timing covers the request, the header wait and the whole body read. It feeds the logs,
        // the speed estimate and the completion event.
        var stopwatch = Stopwatch.StartNew();

        // Escaping the path percent-encodes slashes, spaces and "&", so the path cannot break the
        // query string.
        var escapedPath = Uri.EscapeDataString(virtualPath);
        var url = $"{_vfsApiBaseUrl}/download?path={escapedPath}&offset={offset}";

        if (length.HasValue)
        {
            // The length parameter is sent only when the caller gives one; otherwise the request
            // carries only the offset.
            url += $"&length={length.Value}";
        }

        // Используем уровень debug для частых операций
        var isPartialRequest = offset > 0 || length.HasValue;
        // Set only when the large-download start event fires, so the completion event is raised
        // only in pairs.
        var notifiedLargeDownload = false;
        if (isPartialRequest)
        {
            _logger.LogDebug("🔽 DownloadFileRangeFromServerAsync: Частичная загрузка {Path}, offset={Offset}, length={Length}", virtualPath, offset, length);
        }
        else
        {
            _logger.LogDebug("🔽 DownloadFileRangeFromServerAsync: Полная загрузка {Path}", virtualPath);
        }

        // Используем ResponseHeadersRead для потоковой обработки данных
        var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

        // For a failed status the body is read as text for the messages, then the status is mapped
        // to a distinct exception type that callers can catch separately.
        if (!response.IsSuccessStatusCode)
        {
            var statusCode = (int)response.StatusCode;
            var content = await response.Content.ReadAsStringAsync();

            // Детализированная обработка кодов состояния
            switch (statusCode)
            {
                case 404:
                    _logger.LogWarning("❌ DownloadFileRangeFromServerAsync: Файл не найден на сервере: {Path}", virtualPath);
                    throw new FileNotFoundException($"Файл не найден на сервере: {virtualPath}", virtualPath);

                case 403:
                    _logger.LogWarning("❌ DownloadFileRangeFromServerAsync: Нет прав доступа к файлу: {Path}", virtualPath);
                    throw new UnauthorizedAccessException($"Нет прав доступа к файлу: {virtualPath}");

                case 409:
                    _logger.LogWarning("❌ DownloadFileRangeFromServerAsync: Файл заблокирован: {Path}", virtualPath);
                    throw new IOException($"Файл заблокирован или временно недоступен: {virtualPath}");

                case 400:
                    _logger.LogWarning("❌ DownloadFileRangeFromServerAsync: Некорректный запрос: {Path}, ответ: {Response}", virtualPath, content);
                    throw new ArgumentException($"Некорректный запрос для файла: {virtualPath}. {content}");

                case 500:
                    _logger.LogError("❌ DownloadFileRangeFromServerAsync: Внутренняя ошибка сервера: {Path}, ответ: {Response}", virtualPath, content);
                    throw new HttpRequestException($"Внутренняя ошибка сервера при загрузке файла: {virtualPath}. HTTP {statusCode}");

                // Status 499 becomes OperationCanceledException, logged at debug level only,
                // unlike the other error codes.
                case 499:
                    _logger.LogDebug("DownloadFileRangeFromServerAsync: Операция отменена сервером: {Path}", virtualPath);
                    throw new OperationCanceledException($"Операция загрузки файла отменена: {virtualPath}");

                // Any status not listed, such as 401 or 503, becomes an HttpRequestException that
                // includes the response body.
                default:
                    _logger.LogError("❌ DownloadFileRangeFromServerAsync: Неожиданный HTTP код {StatusCode}: {Path}, ответ: {Response}",
                        statusCode, virtualPath, content);
                    throw new HttpRequestException($"Ошибка загрузки файла: {virtualPath}. HTTP {statusCode}: {content}");
            }
        }

        // ✅ Уведомляем о начале полной загрузки большого файла (по Content-Length)
        var expectedSize = response.Content.Headers.ContentLength;
        // 10 * 1024 * 1024 = 10,485,760 bytes. Only full downloads with a known Content-Length at
        // least that large raise the large-file events; partial reads never do.
        if (!isPartialRequest && expectedSize.HasValue && expectedSize.Value >= 10L * 1024 * 1024)
        {
            notifiedLargeDownload = true;
            LargeFileDownloadStarted?.Invoke(this, new LargeFileTransferEventArgs
            {
                FileName = Path.GetFileName(virtualPath),
                FileSize = expectedSize.Value
            });
        }

        // ✅ Уведомляем о начале полной загрузки
        if (!isPartialRequest)
        {
            // The initial progress event reports 0 read, with TotalBytes 0 when the server sends
            // no Content-Length.
            FileDownloadProgress?.Invoke(this, new FileDownloadProgressEventArgs
            {
                VirtualPath = virtualPath,
                BytesRead = 0,
                TotalBytes = expectedSize ?? 0
            });
        }

        // Чтение данных с предварительным выделением памяти
        byte[] data;
        // A known positive length is read into a preallocated buffer. A missing or zero
        // Content-Length takes the plain byte-array read below.
        if (expectedSize.HasValue && expectedSize.Value > 0)
        {
            // Известный размер - выделяем буфер заранее
            data = new byte[expectedSize.Value];
            using var stream = await response.Content.ReadAsStreamAsync();
            int bytesRead = 0;
            // The loop ends when remaining reaches zero or the stream reports end (read 0). A
            // short body therefore does not hang the read.
            int remaining = (int)expectedSize.Value;
            long lastProgressReport = 0;

            while (remaining > 0)
            {
                // Each read asks for at most the remaining count, so bytes past the declared
                // Content-Length are never read into the buffer.
                var read = await stream.ReadAsync(data, bytesRead, remaining);
                if (read == 0) break;
                bytesRead += read;
                remaining -= read;

                // ✅ Отправляем прогресс каждые 256KB
                if (!isPartialRequest && bytesRead - lastProgressReport >= 262144)
                {
                    // 262,144 bytes is 256 KiB, measured since the last report. With 100 KiB
                    // reads, reports fire at 300 KiB, 600 KiB, 900 KiB and so on.
                    lastProgressReport = bytesRead;
                    FileDownloadProgress?.Invoke(this, new FileDownloadProgressEventArgs
                    {
                        VirtualPath = virtualPath,
                        BytesRead = bytesRead,
                        TotalBytes = expectedSize.Value
                    });
                }
            }

            // Если прочитали меньше, обрезаем массив
            if (bytesRead < expectedSize.Value)
            {
                // Shrinks the array to the bytes actually received, so callers never see trailing
                // zeros from a short body.
                Array.Resize(ref data, bytesRead);
            }
        }
        else
        {
            // Неизвестный размер - читаем как обычно
            data = await response.Content.ReadAsByteArrayAsync();
        }

        // ✅ Уведомляем о завершении загрузки
        if (!isPartialRequest)
        {
            // The completion event uses the received length as the total, so TotalBytes can be
            // smaller than the Content-Length announced at the start.
            FileDownloadProgress?.Invoke(this, new FileDownloadProgressEventArgs
            {
                VirtualPath = virtualPath,
                BytesRead = data.Length,
                TotalBytes = data.Length,
                IsCompleted = true
            });
        }

        // Логируем завершение операции с деталями производительности
        stopwatch.Stop();

        if (isPartialRequest)
        {
            _logger.LogDebug("✅ DownloadFileRangeFromServerAsync: Блок загружен {Path}, offset={Offset}, size={Size} байт, время={Duration}мс",
                virtualPath, offset, data.Length, stopwatch.ElapsedMilliseconds);

            // Partial reads go to the debug console without a speed figure and do not update the
            // network estimate.
            _debugConsoleService.AddMessage(Models.DebugMessageCategory.FileDownload,
                $"[partial] {Path.GetFileName(virtualPath)}, offset={offset}, размер {data.Length:N0} байт, " +
                $"длительность {stopwatch.ElapsedMilliseconds}мс");
        }
        else
        {
            // Для полной загрузки также логируем скорость
            var transferSpeedMBps = data.Length > 0
                ? (data.Length / (1024.0 * 1024.0)) / Math.Max(stopwatch.ElapsedMilliseconds / 1000.0, 0.001)
                : 0;

            // Speed is MiB divided by seconds, with elapsed time floored at 0.001 s to avoid
            // division by zero. For example, 20 MiB in 2,000 ms gives 10 MB/s.
            _logger.LogDebug("✅ DownloadFileRangeFromServerAsync: Файл загружен {Path}, size={Size} байт, время={Duration}мс, скорость={Speed:F2} МБ/с",
                virtualPath, data.Length, stopwatch.ElapsedMilliseconds, transferSpeedMBps);

            // ✅ Отправляем реальную скорость в NetworkDetectionService
            if (transferSpeedMBps > 0)
            {
                // Multiplying by 8 turns megabytes per second into megabits per second. Empty
                // downloads, with speed 0, do not update the estimate.
                _networkDetectionService.UpdateFromRealTransfer(transferSpeedMBps * 8.0);
            }


            _debugConsoleService.AddMessage(Models.DebugMessageCategory.FileDownload,
                $"размер {Path.GetFileName(virtualPath)}, размер {data.Length:N0} байт, " +
                $"длительность {stopwatch.ElapsedMilliseconds}мс, скорость {transferSpeedMBps:F1} МБ/с");
        }

        // Completion is reported only if the start event was raised for this download.
        if (notifiedLargeDownload)
        {
            LargeFileDownloadCompleted?.Invoke(this, new LargeFileTransferEventArgs
            {
                FileName = Path.GetFileName(virtualPath),
                FileSize = data.Length,
                Duration = stopwatch.Elapsed
            });
        }

        // The returned array can be shorter than Content-Length but never longer.
        return data;
    }

    /// <summary>
    /// Записывает файл с использованием delta-синхронизации для оптимизации больших файлов
    /// </summary>
    private async Task<int> WriteFileWithDeltaSyncAsync(string virtualPath, byte[] data, long offset, byte[]? deltaBase = null)
    {
        // Measures only upload time; patch build time is measured separately so both can be
        // recorded in the metric.
        var transferStopwatch = new Stopwatch();
        long patchBuildTimeMs = 0;
        long patchSizeBytes = 0;
        // Starts as DeltaSync and is switched to FullTransfer on every fallback, so the metric
        // records what was actually sent.
        var actualMethod = SyncMethod.DeltaSync;

        try
        {
            // 1. Получаем FileId для работы с кэшем
            var fileId = await GetFileIdFromPathAsync(virtualPath);
            // No FileId means the server has no file at this path yet, so there is no base to diff
            // against.
            if (fileId == null)
            {
                _logger.LogTrace("Файл новый для {VirtualPath}, fallback к FullTransfer", virtualPath);
                // Для нового файла отправляем полностью
                actualMethod = SyncMethod.FullTransfer;
                transferStopwatch.Start();
                var newFileSize = await WriteFileFullAsync(virtualPath, data, offset);
                transferStopwatch.Stop();
                // New files record zero build time and zero patch size.
                RecordActualSyncResult(data.Length, patchBuildTimeMs, patchSizeBytes, transferStopwatch.ElapsedMilliseconds, actualMethod);
                return newFileSize;
            }

            // 2. Пытаемся получить старую версию для delta-синхронизации.
            // Сначала используем переданный deltaBase, затем кэш.
            var oldData = deltaBase ?? await _cacheService.GetLocalFileForUploadDeltaAsync(fileId!.Value);

            // The ?? operator only replaces null. A non-null but zero-length deltaBase therefore
            // skips the cache and goes straight to a full transfer.
            if (oldData == null || oldData.Length == 0)
            {
                _logger.LogTrace("Старая версия не найдена для {VirtualPath} (deltaBase={HasDeltaBase}), fallback к FullTransfer", virtualPath, deltaBase != null);
                // Если нет старой версии, отправляем полностью
                actualMethod = SyncMethod.FullTransfer;
                transferStopwatch.Start();
                var newFileSize = await WriteFileFullAsync(virtualPath, data, offset);
                transferStopwatch.Stop();
                RecordActualSyncResult(data.Length, patchBuildTimeMs, patchSizeBytes, transferStopwatch.ElapsedMilliseconds, actualMethod);
                return newFileSize;
            }

            // 3. Быстрое сравнение содержимого для избежания лишней работы
            if (oldData.SequenceEqual(data))
            {
                _logger.LogTrace("Файлы идентичны для {VirtualPath}, пропускаем запись", virtualPath);
                // Identical content sends nothing, records no metric and reports data.Length as
                // written.
                return data.Length; // Файлы идентичны, ничего не делаем
            }

            // 4. Создаем патч между старой и новой версией
            var buildStopwatch = Stopwatch.StartNew();
            // The result can be a real delta or newData itself; see CreateOctodiffPatchAsync.
            var patchData = await CreateOctodiffPatchAsync(oldData, data);
            buildStopwatch.Stop();

            // Build time and patch size are kept even if a full transfer follows, so the metric
            // shows the wasted diff work.
            patchBuildTimeMs = buildStopwatch.ElapsedMilliseconds;
            patchSizeBytes = patchData.Length;

            _logger.LogDebug("Патч построен для {Path}: patchSize={PatchSize}, fileSize={FileSize}, buildTime={BuildTime}мс",
                virtualPath, patchData.Length, data.Length, patchBuildTimeMs);

            // 5. Эвристика скорости - сравниваем размер патча с полным файлом
            // Используем адаптивную полосу пропускания вместо статического порога
            var bandwidthEstimate = await _syncStrategy.GetBandwidthBytesPerSecAsync();
            // Both transfer times divide by the same bandwidth estimate from the sync strategy.
            var tPatch = patchData.Length / bandwidthEstimate;
            var tFull = data.Length / bandwidthEstimate;

            // Патч невыгоден, если он не быстрее полной передачи или экономит меньше 20%
            if (tPatch >= tFull || patchData.Length >= data.Length * 0.8)
            {
                // A full transfer follows when the patch saves less than 20%. For a 10,000-byte
                // file, a patch of 8,000 bytes falls back, while 7,999 bytes continues if the time
                // check also passes.
                _logger.LogDebug(
                    "Патч неэффективен для {Path}: T_transfer_patch={TPatch:F2}с vs T_transfer_full={TFull:F2}с, patchRatio={Ratio:P0}, fallback к FullTransfer",
                    virtualPath, tPatch, tFull,
                    (double)patchData.Length / data.Length);

                _debugConsoleService.AddMessage(Models.DebugMessageCategory.DeltaSync,
                    $"{Path.GetFileName(virtualPath)}: патч {patchData.Length:N0}/{data.Length:N0} байт, fallback FullTransfer");

                actualMethod = SyncMethod.FullTransfer;
                transferStopwatch.Start();
                var fallbackResult = await WriteFileFullAsync(virtualPath, data, offset);
                transferStopwatch.Stop();
                RecordActualSyncResult(data.Length, patchBuildTimeMs, patchSizeBytes, transferStopwatch.ElapsedMilliseconds, actualMethod);
                return fallbackResult;
            }

            // 6. Отправляем патч на сервер
            var baseVersion = (await GetFileInfoAsync(virtualPath))?.Version ?? 1;
            // A null info or a version of 0 or less becomes 1, so the server always gets a
            // positive base version.
            baseVersion = Math.Max(baseVersion, 1);

            _logger.LogDebug("Отправляем патч для {Path}: {PatchSize} байт (экономия {Savings:P0}), baseVersion={Version}",
                virtualPath, patchData.Length, 1.0 - (double)patchData.Length / data.Length, baseVersion);

            transferStopwatch.Start();
            // The full new length is sent with the patch as the expected size after it is applied.
            var (bytesWritten, newVersion, success) = await SendPatchStreamingAsync(virtualPath, baseVersion, patchData, data.Length);
            transferStopwatch.Stop();

            // A false success, zero bytes written or version 0 each count as failure, and the
            // whole file is sent instead.
            if (!success || bytesWritten == 0 || newVersion == 0)
            {
                _logger.LogWarning("⚠️ DeltaSync: патч не применён корректно для {Path}: Success={Success}, BytesWritten={BW}, NewVersion={NV}. Fallback к FullTransfer",
                    virtualPath, success, bytesWritten, newVersion);
                _debugConsoleService.AddMessage(Models.DebugMessageCategory.DeltaSync,
                    $"{Path.GetFileName(virtualPath)}: патч не применён (BW={bytesWritten}, V={newVersion}), fallback FullTransfer");
                actualMethod = SyncMethod.FullTransfer;
                // Restart drops the failed patch upload time, so the metric holds only the full
                // transfer.
                transferStopwatch.Restart();
                var fallbackResult = await WriteFileFullAsync(virtualPath, data, offset);
                transferStopwatch.Stop();
                RecordActualSyncResult(data.Length, patchBuildTimeMs, patchSizeBytes, transferStopwatch.ElapsedMilliseconds, actualMethod);
                return fallbackResult;
            }

            // On success the recorded transfer time covers only the patch upload.
            RecordActualSyncResult(data.Length, patchBuildTimeMs, patchSizeBytes, transferStopwatch.ElapsedMilliseconds, actualMethod);
            // Returns the server-reported byte count, not data.Length.
            return (int)bytesWritten;
        }
        catch (VfsStorageLimitException)
        {
            // A storage-limit error is not retried as a full write; it propagates to the caller
            // unchanged.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, from the id lookup, the diff, the version read or the patch send,
            // triggers a full write. An exception from that full write propagates, because it runs
            // outside the try.
            _logger.LogWarning(ex, "Ошибка при delta sync для {VirtualPath}, fallback к полной передаче", virtualPath);
            // При fallback перезапускаем таймер, чтобы не учитывалось время попытки отправки патча
            actualMethod = SyncMethod.FullTransfer;
            transferStopwatch.Restart();
            var fallbackResult = await WriteFileFullAsync(virtualPath, data, offset);
            transferStopwatch.Stop();
            RecordActualSyncResult(data.Length, patchBuildTimeMs, patchSizeBytes, transferStopwatch.ElapsedMilliseconds, actualMethod);
            return fallbackResult;
        }
    }

    /// <summary>
    /// Записывает метрику фактического результата синхронизации
    /// </summary>
    private void RecordActualSyncResult(long fileSize, long patchBuildTimeMs, long patchSizeBytes, long transferTimeMs, SyncMethod actualMethod)
    {
        // A failure to record the metric is only logged and never changes the write result.
        try
        {
            // SelectedMethod is always DeltaSync here; ActualMethod shows whether a fallback
            // happened.
            var metric = new SyncDecisionMetric
            {
                FileSize = fileSize,
                SelectedMethod = SyncMethod.DeltaSync, // Что выбрали бы
                ActualMethod = actualMethod,           // Что фактически отправили
                PatchBuildTimeMs = patchBuildTimeMs,
                PatchSizeBytes = patchSizeBytes,
                TransferTimeMs = transferTimeMs,
                Timestamp = DateTime.UtcNow
            };

            // Hands the metric to the same strategy object that supplies the bandwidth estimate.
            _syncStrategy.RecordSyncResult(metric);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось записать метрику синхронизации");
        }
    }

    /// <summary>
    /// Записывает файл полностью (при необходимости fallback)
    /// </summary>
    private async Task<int> WriteFileFullAsync(string virtualPath, byte[] data, long offset)
    {
        // Every full write, including each delta fallback, goes through WriteFileStreamingAsync
        // with the caller's offset passed unchanged.
        _logger.LogDebug("🚀 WriteFileFullAsync: Используем streaming upload для {Path}, размер: {Size} байт, offset: {Offset}",
            virtualPath, data.Length, offset);

        // Перенаправляем на WriteFileStreamingAsync для всех файлов
        return await WriteFileStreamingAsync(virtualPath, data, offset, true);
    }
}
