using BrameLor.Wpf.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Wpf.Services.VFS
{
    /// <summary>
    /// IFileSystemHandler implementation for Virtual File System
    /// 
    /// DELTA-SYNC — при скачивании файла, если есть устаревшая локальная копия,
    /// запрашиваем дельту через /download-delta, экономя трафик.
    /// </summary>
    public partial class FileSystemHandler : IFileSystemHandler
    {
        private async Task<IEnumerable<VirtualFileInfo>> GetDirectoryContentsFromServerAsync(string virtualPath)
        {
            try
            {
                _logger.LogTrace("🌐 GetDirectoryContentsFromServer для '{VirtualPath}'", virtualPath);

                // The path is escaped because it goes into a query string and may contain
                // characters such as '&', '?' or spaces.
                string escapedPath = Uri.EscapeDataString(virtualPath);
                // Use "tree" — контроллер имеет [Route("tree")]
                // Use "path" — контроллер принимает параметр path
                string relativeUrl = $"{_vfsApiBaseUrl}/tree?path={escapedPath}";

                var response = await _httpClient.GetAsync(relativeUrl);

                int httpCode = (int)response.StatusCode;
                // Every non-success status returns an empty listing instead of throwing. Callers
                // therefore cannot tell an unauthorised, missing or failed folder apart from an
                // empty one; only the log level differs.
                if (!response.IsSuccessStatusCode)
                {
                    switch (httpCode)
                    {
                        case 401:
                            _logger.LogWarning("🌐 GetDirectoryContentsFromServer: Ошибка авторизации для '{VirtualPath}'", virtualPath);
                            return Enumerable.Empty<VirtualFileInfo>();
                        case 403:
                            _logger.LogWarning("🌐 GetDirectoryContentsFromServer: Нет прав доступа к '{VirtualPath}'", virtualPath);
                            return Enumerable.Empty<VirtualFileInfo>();
                        case 404:
                            _logger.LogTrace("🌐 GetDirectoryContentsFromServer: Директория не найдена '{VirtualPath}'", virtualPath);
                            return Enumerable.Empty<VirtualFileInfo>();
                        case 500:
                            _logger.LogError("🌐 GetDirectoryContentsFromServer: Внутренняя ошибка сервера для '{VirtualPath}'", virtualPath);
                            return Enumerable.Empty<VirtualFileInfo>();
                        default:
                            _logger.LogWarning("🌐 GetDirectoryContentsFromServer: HTTP ошибка {StatusCode} для '{VirtualPath}'", httpCode, virtualPath);
                            return Enumerable.Empty<VirtualFileInfo>();
                    }
                }

                var jsonString = await response.Content.ReadAsStringAsync();
                _logger.LogTrace("📥 JSON ответ от API (длина {Length} символов)", jsonString.Length);

                // Используем DirectoryTreeDto — типизированный класс вместо анонимного типа
                // FileMetadataDto каждого файла/папки
                DirectoryTreeDto? responseData = null;
                // A malformed body is logged and yields an empty listing instead of throwing, in
                // the same way as an HTTP error.
                try
                {
                    responseData = JsonSerializer.Deserialize<DirectoryTreeDto>(
                        jsonString, GetJsonReadOptions());
                }
                catch (JsonException jsonEx)
                {
                    _logger.LogError(jsonEx, "❌ Ошибка десериализации JSON при получении содержимого директории");
                    return Enumerable.Empty<VirtualFileInfo>();
                }

                // Объединяем Files + Folders из типизированного DTO.
                var dtos = new List<FileMetadataDto>();
                // Files and Folders are merged into one list. Items is used only when both are
                // absent or empty, so a response that fills both forms is not counted twice.
                if (responseData?.Files != null) dtos.AddRange(responseData.Files);
                if (responseData?.Folders != null) dtos.AddRange(responseData.Folders);
                // fallback на Items только если Files и Folders пусты
                if (dtos.Count == 0 && responseData?.Items != null) dtos.AddRange(responseData.Items);

                _logger.LogTrace("📋 Десериализация: Files={FilesCount}, Folders={FoldersCount}, Всего={TotalCount}",
                    responseData?.Files?.Count ?? 0,
                    responseData?.Folders?.Count ?? 0,
                    dtos.Count);

                var result = dtos.Select(ConvertToVirtualFileInfo).ToList();

                _logger.LogTrace("✅ GetDirectoryContentsFromServer успешно для '{VirtualPath}', элементов: {Count}",
                    virtualPath, result.Count);
                return result;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogWarning(httpEx, "🌐 GetDirectoryContentsFromServer: HTTP ошибка для '{VirtualPath}'", virtualPath);
                return Enumerable.Empty<VirtualFileInfo>();
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("🌐 GetDirectoryContentsFromServer: Операция отменена для '{VirtualPath}'", virtualPath);
                return Enumerable.Empty<VirtualFileInfo>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Ошибка в GetDirectoryContentsFromServer для '{VirtualPath}'", virtualPath);
                return Enumerable.Empty<VirtualFileInfo>();
            }
        }

        /// <summary>
        /// Полная сборка файла по virtualPath — битовой копии исходного файла на диске VFS.
        ///
        /// Ключевое отличие от ReadFileAsync:
        /// - ReadFileAsync(offset, FileSize) — работает КАК ПОТОК: для cacheable скачивает
        ///   ВЕСЬ файл на каждый чанк. Для потокового чтения это правильно (отдельные большие
        ///   файлы полностью в L1), но для сборки архива слишком дорого.
        /// - AssembleFullFileAsync — собирает файл ОДИН РАЗ последовательной склейкой чанков
        ///   по pageSize через существующий page cache PagedRangeCache.
        ///
        /// Преимущества:
        /// 1. Кэшированные страницы используются напрямую (overlap с другими операциями,
        ///    например предварительным просмотром того же файла в UI)
        /// 2. Каждая страница грузится один раз — никакого overhead
        /// 3. Промежуточный MemoryStream сразу освобождается после создания вывода
        /// 4. Загруженные страницы остаются в page cache для следующих чтений
        ///
        /// Возвращает null если метаданные файла недоступны.
        /// </summary>
        public async Task<byte[]?> AssembleFullFileAsync(string virtualPath)
        {
            var info = await GetFileInfoAsync(virtualPath);
            if (info == null)
            {
                _logger.LogWarning("AssembleFullFileAsync: метаданные файла не найдены: {Path}", virtualPath);
                return null;
            }

            long fileSize = info.Size;

            // Если файл <= threshold, то ReadFileAsync(offset, FileSize) вернёт его целиком.
            // Для консистентности возвращаем путь через те же внутренние методы.
            if (fileSize <= LargeFileSizeThreshold)
            {
                _logger.LogInformation(
                    "📥 AssembleFullFileAsync: файл {Path} cacheable ({Size} <= {Threshold}), " +
                    "читаем из L1/L2 кэша", virtualPath, fileSize, LargeFileSizeThreshold);
                return await ReadFileAsync(virtualPath, offset: 0, (int)fileSize);
            }

            // Большой файл: собираем последовательно через page cache
            long versionStamp = info.LastWriteTime.Ticks;
            long pageSizeBytes = _pagedRangeCache.PageSizeBytes;

            // Кол-во страниц, но с учётом файла помещающегося в int32 MemoryStream
            int totalPages = (int)((fileSize + pageSizeBytes - 1) / pageSizeBytes);

            _logger.LogInformation(
                "📥 AssembleFullFileAsync: сборка uncacheable файла {Path}, size={Size}, pages={Pages}, pageSize={PageSize}",
                virtualPath, fileSize, totalPages, pageSizeBytes);

            // The capacity is capped at int.MaxValue because the MemoryStream constructor takes an
            // int. A file larger than that cannot be held in one array, so the writes below would
            // fail.
            var ms = new MemoryStream((int)Math.Min(fileSize, int.MaxValue));
            try
            {
                int cacheHits = 0;
                int downloads = 0;

                for (long pageStart = 0; pageStart < fileSize; pageStart += pageSizeBytes)
                {
                    int pageLen = _pagedRangeCache.GetPageLength(pageStart, fileSize);
                    byte[] pageData;

                    // The versionStamp is the file's LastWriteTime ticks, so pages cached for an
                    // older write time are not returned as hits. Pages fetched here are also
                    // stored, so later ReadFileAsync calls can reuse them.
                    if (_pagedRangeCache.TryGetPage(virtualPath, pageStart, versionStamp, out var cachedPage) && cachedPage != null)
                    {
                        pageData = cachedPage;
                        cacheHits++;
                    }
                    else
                    {
                        // Page cache miss — делаем прямой range-запрос к серверу
                        pageData = await DownloadFileRangeFromServerAsync(virtualPath, pageStart, pageLen);
                        _pagedRangeCache.PutPage(virtualPath, pageStart, versionStamp, pageData);
                        downloads++;
                    }

                    ms.Write(pageData, 0, pageData.Length);
                }

                _logger.LogInformation(
                    "✅ AssembleFullFileAsync: {Path} собран — {CacheHits} кэш-страниц + {Downloads} HTTP-загрузок ({TotalPages} всего), итого {Size} байт",
                    virtualPath, cacheHits, downloads, totalPages, ms.Length);

                return ms.ToArray();
            }
            finally
            {
                ms?.Dispose();
            }
        }

        // -------------------------------------------------------------------
        // Путь А: файл помещается в кэш — загружаем ВЕСЬ с сервера, кэшируем по FileId,
        // далее читаем фрагмент из кэша по ByteOffset.
        // -------------------------------------------------------------------
        private async Task<byte[]?> ReadCacheableFileAsync(
            string virtualPath, long offset, int length, long fileSize, Stopwatch stopwatch)
        {
            // FileId нужен для ключа кэша — получаем через метаданные.
            // Затем: проверяем кэш → если пусто, скачиваем → сохраняем.
            // Дедупликация загрузок: одновременное чтение одного файла
            // (ONLYOFFICE + Jellyfin) → только один запрос к серверу.
            // Use await (not .AsTask().Result) to prevent thread pool starvation
            var fileId = await GetFileIdFromPathAsync(virtualPath);

            if (fileId.HasValue)
            {
                var serverLastModified = await GetServerLastModifiedAsync(virtualPath);

                // The cached copy is passed the server modification time, so an entry that
                // validation rejects is treated as a miss and goes down the download path.
                var cachedData = await _cacheService.GetFileWithValidationAsync(
                    fileId.Value, serverLastModified);

                if (cachedData != null)
                {
                    _logger.LogDebug("[CACHE HIT] ReadFile: {VirtualPath}, offset={Offset}, {Length} bytes",
                        virtualPath, offset, length);

                    // Копируем нужный фрагмент из полного файла
                    var fragment = ExtractDataRange(cachedData, offset, length);

                    OnFileOperationCompleted(FileOperationType.Read, virtualPath,
                        true, stopwatch.Elapsed, null, $"Cache hit, {fragment.Length} bytes");

                    // Логирование только первого чтения (offset=0) — дешёвая операция
                    if (offset == 0)
                    {
                        _debugConsoleService.AddMessage(DebugMessageCategory.Cache,
                            $"{Path.GetFileName(virtualPath)}, {cachedData.Length:N0} байт из кеша (offset=0)");
                    }

                    return fragment;
                }
            }

            // Загружаем весь файл одним запросом (без Range).
            // Все последующие чтения будут через cache (HIT) после первого кэширования.
            //
            // ДЕДУПЛИКАЦИЯ — параллельные open одного файла skip
            _logger.LogInformation(
                "[HTTP] Загружаем целиком {VirtualPath} ({Size} байт) — cache miss, файл помещается в кэш",
                virtualPath, fileSize);

            byte[] wholeFile;
            if (fileId.HasValue)
            {
                // Capture fileId in a local to avoid closure issues with ConcurrentDictionary
                var capturedFileId = fileId.Value;
                // Новый Task создаётся только для одного FileId — остальные ждут тот же
                var task = _inFlightDownloads.GetOrAdd(capturedFileId, _ =>
                    DownloadAndCacheAsync(virtualPath, capturedFileId));

                try
                {
                    wholeFile = await task;
                }
                finally
                {
                    // The entry is removed after every awaiter finishes, whether it succeeded or
                    // threw, so a failed download is not reused and the next read starts a new
                    // one. Each waiter calls TryRemove; a later waiter may remove a newer task
                    // that another reader added in the meantime, which only costs a duplicate
                    // download.
                    _inFlightDownloads.TryRemove(capturedFileId, out _);
                }
            }
            else
            {
                // Дедупликация по пути — параллельные запросы одного файла
                var task = _inFlightDownloadsByPath.GetOrAdd(virtualPath, _ =>
                    DownloadFileRangeFromServerAsync(virtualPath, 0, null));

                try
                {
                    wholeFile = await task;
                }
                finally
                {
                    _inFlightDownloadsByPath.TryRemove(virtualPath, out _);
                }
            }

            // Копируем нужный фрагмент из ПОЛНОГО скачанного буфера
            var result = ExtractDataRange(wholeFile, offset, length);

            OnFileOperationCompleted(FileOperationType.Read, virtualPath,
                true, stopwatch.Elapsed, null, $"Full download + cached, {result.Length} bytes");

            return result;
        }

        /// <summary>
        /// Скачивает весь файл и кэширует его (один раз).
        /// DELTA-SYNC: если есть локальная устаревшая копия, запрашиваем дельту,
        /// что экономит трафик при редактировании документов.
        /// Используется через _inFlightDownloads.GetOrAdd для дедупликации.
        /// </summary>
        private async Task<byte[]?> DownloadAndCacheAsync(string virtualPath, Guid fileId)
        {
            // ---- ПОПЫТКА ДЕЛЬТЫ (если есть stale-копия) ----
            var deltaResult = await TryDownloadDeltaAsync(virtualPath, fileId);
            // A delta, 304 or full-body result from the delta endpoint is cached the same way as a
            // plain download. A null result means no delta was possible, so the code goes on to
            // the full download.
            if (deltaResult != null)
            {
                var serverLastMod = await GetServerLastModifiedAsync(virtualPath);
                await _cacheService.SetFileAsync(fileId, deltaResult, serverLastMod);
                _logger.LogDebug("[CACHE SET] Файл {VirtualPath} сохранён в кэш через delta ({Size} байт)",
                    virtualPath, deltaResult.Length);
                return deltaResult;
            }
            // ---- Fallback: полная загрузка ----

            var sw = Stopwatch.StartNew();
            // null = качаем весь файл (не диапазон)
            byte[]? data = await DownloadFileRangeFromServerAsync(virtualPath, 0, null);

            sw.Stop();

            if (data != null)
            {
                // НЕ кешируем файлы размером 0 байт. DownloadFileRangeFromServerAsync
                // возвращает new byte[0] при HTTP 416 (STATUS_END_OF_FILE) — кеширование
                // такого результата заставило бы читать пустой кеш вместо повторного запроса.
                if (data.Length == 0)
                {
                    _logger.LogDebug("[CACHE SKIP] Файл {VirtualPath} -- 0 байт, не кэшируем (FIX v4 STATUS_END_OF_FILE предотвращает бесконечный цикл)", virtualPath);
                    return data;
                }

                var serverLastModified = await GetServerLastModifiedAsync(virtualPath);
                await _cacheService.SetFileAsync(fileId, data, serverLastModified);
                _logger.LogDebug("[CACHE SET] Файл {VirtualPath} сохранён в кэш ({Size} байт)",
                    virtualPath, data.Length);
                _debugConsoleService.AddMessage(DebugMessageCategory.FileDownload,
                    $"✔ {Path.GetFileName(virtualPath)} — загружен полностью ({data.Length:N0} байт, {sw.ElapsedMilliseconds}мс)");
            }

            return data;
        }

        /// <summary>
        /// Пытается скачать файл с помощью дельта-синхронизации.
        /// 
        /// Логика:
        /// 1. Берём устаревшую локальную копию из кэша (GetStaleFileForDeltaAsync)
        /// 2. Считаем SHA256 хеш локальной копии
        /// 3. Запрашиваем /download-delta?path=...&amp;clientHash=...
        /// 4. Если сервер вернул дельту — применяем через DeltaApplier
        /// 5. Если сервер вернул полный файл — используем его
        /// 
        /// Возвращает null если delta-sync не применим (нет локальной копии,
        /// ошибка сети или неуспешный ответ сервера).
        /// </summary>
        private async Task<byte[]?> TryDownloadDeltaAsync(string virtualPath, Guid fileId)
        {
            // Every failure returns null instead of throwing, including a malformed delta that
            // DeltaApplier rejects. The caller then always has the full-download path to fall back
            // on.
            try
            {
                var sw = Stopwatch.StartNew();

                // Шаг 1: Берём устаревшую локальную копию
                var localCopy = await _cacheService.GetStaleFileForDeltaAsync(fileId);
                // An empty local copy is treated the same as a missing one, so no hash is sent and
                // the caller falls back to a full download.
                if (localCopy == null || localCopy.Length == 0)
                {
                    _debugConsoleService.AddMessage(DebugMessageCategory.FileDownload,
                        $"⬇ {Path.GetFileName(virtualPath)} — полная загрузка (нет локальной копии для дельты)");
                    return null;
                }

                // Шаг 2: Считаем SHA256 хеш локальной копии
                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(localCopy);
                // The hash is sent as lowercase hex in the query string, which is the form the
                // clientHash parameter receives.
                var clientHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
                var hashTimeMs = sw.ElapsedMilliseconds;

                // Шаг 3: Запрашиваем дельту у сервера
                var escapedPath = Uri.EscapeDataString(virtualPath);
                // clientHash is hex, so it needs no escaping; only the path is escaped.
                var deltaUrl = $"{_vfsApiBaseUrl}/download-delta?path={escapedPath}&clientHash={clientHash}";

                var response = await _httpClient.GetAsync(deltaUrl);

                // Шаг 4: Обрабатываем ответ

                // 304 Not Modified — файл не изменился, используем локальную копию
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    sw.Stop();
                    _logger.LogDebug("Δ Delta: файл не изменился {Path}", virtualPath);
                    _debugConsoleService.AddMessage(DebugMessageCategory.DeltaSync,
                        $"⬇ {Path.GetFileName(virtualPath)} — 304 Not Modified ({localCopy.Length:N0} байт, хеш {hashTimeMs}мс, всего {sw.ElapsedMilliseconds}мс)");
                    return localCopy;
                }

                // Проверяем, является ли ответ дельтой
                if (!response.IsSuccessStatusCode)
                {
                    _debugConsoleService.AddMessage(DebugMessageCategory.FileDownload,
                        $"⬇ {Path.GetFileName(virtualPath)} — полная загрузка (сервер дельты: {(int)response.StatusCode})");
                    return null;
                }

                // The body is treated as an Octodiff delta only when the X-Delta header's first
                // value equals "true", ignoring case. Any other successful body is taken to be the
                // complete file.
                var isDelta = response.Headers.TryGetValues("X-Delta", out var deltaHeaders)
                    && string.Equals(deltaHeaders.FirstOrDefault(), "true", StringComparison.OrdinalIgnoreCase);

                var responseData = await response.Content.ReadAsByteArrayAsync();
                var downloadTimeMs = sw.ElapsedMilliseconds;

                if (!isDelta)
                {
                    // Сервер вернул полный файл
                    sw.Stop();
                    _logger.LogDebug("Δ Delta: сервер вернул полный файл {Path} ({Size} байт)",
                        virtualPath, responseData.Length);
                    _debugConsoleService.AddMessage(DebugMessageCategory.FileDownload,
                        $"⬇ {Path.GetFileName(virtualPath)} — полная загрузка ({responseData.Length:N0} байт, дельта > 70%), хеш {hashTimeMs}мс, всего {sw.ElapsedMilliseconds}мс");
                    return responseData;
                }

                // Шаг 5: Применяем Octodiff delta
                var patchStart = sw.ElapsedMilliseconds;
                var result = ApplyOctodiffDelta(localCopy, responseData);
                var patchTimeMs = sw.ElapsedMilliseconds - patchStart;
                sw.Stop();

                // The savings ratio compares delta size to the rebuilt file size. For example, a
                // 50 000-byte delta that rebuilds a 1 000 000-byte file gives 0.95, which is
                // logged as 95%. A rebuilt length of 0 would divide by zero and produce Infinity
                // or NaN in the log only.
                var savings = 1.0 - ((double)responseData.Length / result.Length);
                _logger.LogInformation(
                    "Δ Delta download: {Path}, дельта {DeltaSize:N0} → {FullSize:N0} байт, экономия {Savings:P0}, хеш {HashMs}мс, скачивание {DownloadMs}мс, патчинг {PatchMs}мс, всего {TotalMs}мс",
                    virtualPath, responseData.Length, result.Length, savings,
                    hashTimeMs, downloadTimeMs - hashTimeMs, patchTimeMs, sw.ElapsedMilliseconds);

                _debugConsoleService.AddMessage(DebugMessageCategory.DeltaSync,
                    $"⬇ {Path.GetFileName(virtualPath)}, дельта {responseData.Length:N0} байт → {result.Length:N0} (экономия {savings:P0}, хеш {hashTimeMs}мс, патч {patchTimeMs}мс, всего {sw.ElapsedMilliseconds}мс)");

                return result;
            }
            catch (Exception ex)
            {
                // При любой ошибке — уходим в full download
                _logger.LogDebug(ex, "Δ Delta download fallback: не удалось для {Path}, будет полная загрузка", virtualPath);
                _debugConsoleService.AddMessage(DebugMessageCategory.FileDownload,
                    $"⬇ {Path.GetFileName(virtualPath)} — полная загрузка (ошибка дельты: {ex.Message})");
                return null;
            }
        }

        private static byte[] ApplyOctodiffDelta(byte[] baseData, byte[] deltaData)
        {
            using var baseStream = new MemoryStream(baseData);
            using var deltaStream = new MemoryStream(deltaData);
            // The result stream must stay separate from the base stream, because DeltaApplier
            // reads from the base while it writes the output.
            using var resultStream = new MemoryStream();

            var deltaApplier = new Octodiff.Core.DeltaApplier();
            deltaApplier.Apply(baseStream,
                new Octodiff.Core.BinaryDeltaReader(deltaStream, new Octodiff.Diagnostics.NullProgressReporter()),
                resultStream);

            return resultStream.ToArray();
        }

        // -------------------------------------------------------------------
        // Путь Б: большой файл — читаем диапазон через page cache,
        // FileId не нужен.
        // -------------------------------------------------------------------
        private async Task<byte[]?> ReadUncacheableFileRangeAsync(
            string virtualPath, long offset, int length, long fileSize, long versionStamp, Stopwatch stopwatch)
        {
            // PageRangeCache — вместо загрузки ВСЕГО файла на каждый чанк
            // загружаем только страницу, содержащую запрошенный диапазон.
            long pageStart = _pagedRangeCache.GetPageStart(offset);
            int pageLength = _pagedRangeCache.GetPageLength(pageStart, fileSize);

            // Проверяем page cache
            if (_pagedRangeCache.TryGetPage(virtualPath, pageStart, versionStamp, out var cachedPage)
                && cachedPage != null)
            {
                Interlocked.Increment(ref _pageHitCount);
                _logger.LogTrace("[PAGE-HIT] {VirtualPath} offset={Offset} len={Length} → pageStart={PageStart}",
                    virtualPath, offset, length, pageStart);

                var hitResult = ExtractRange(cachedPage, offset, length, pageStart, fileSize);

                OnFileOperationCompleted(FileOperationType.Read, virtualPath,
                    true, stopwatch.Elapsed, null, $"Page-cache HIT, offset={offset}, {hitResult.Length} bytes");

                return hitResult;
            }

            // Page cache miss — загружаем только нужную страницу
            Interlocked.Increment(ref _pageMissCount);

            byte[] pageData;
            try
            {
                pageData = await _pagedRangeCache.GetOrAddInFlightDownload(
                    virtualPath, pageStart, versionStamp,
                    () => DownloadFileRangeFromServerAsync(virtualPath, pageStart, pageLength));
            }
            finally
            {
                // The in-flight entry is removed in finally so that a failed page download is
                // retried by the next read instead of every later reader awaiting the same faulted
                // task.
                _pagedRangeCache.RemoveInFlightDownload(virtualPath, pageStart, versionStamp);
            }

            // Кэшируем страницу
            _pagedRangeCache.PutPage(virtualPath, pageStart, versionStamp, pageData);

            _logger.LogDebug(
                "[PAGE-MISS] {VirtualPath} pageStart={PageStart} pageLen={PageLen} → загружена, cache fill={FillPct:P0}",
                virtualPath, pageStart, pageLength, _pagedRangeCache.FillRatio);

            TrackPartialDownload(virtualPath, pageData.Length, fileSize);

            var result = ExtractRange(pageData, offset, length, pageStart, fileSize);

            OnFileOperationCompleted(FileOperationType.Read, virtualPath,
                true, stopwatch.Elapsed, null, $"Page-cache MISS (loaded {pageData.Length} bytes), offset={offset}, returned {result.Length} bytes");

            return result;
        }

        /// <summary>
        /// Извлекает запрошенный фрагмент из загруженной страницы (пересекающейся).
        /// </summary>
        private static byte[] ExtractRange(byte[] pageData, long requestedOffset, int requestedLength,
            long pageStart, long fileSize)
        {
            // relativeOffset is measured from the page start, and copyLen is capped by three
            // limits: what remains in the page, the requested length, and what remains in the
            // file. Example with pageStart=1 048 576, a page of 1 048 576 bytes, offset=2 000 000
            // and length=100 000: relativeOffset=951 424 and copyLen=min(97 152, 100 000)=97 152.
            // A read past the end of the file gives copyLen<=0 and an empty array.
            int relativeOffset = (int)(requestedOffset - pageStart);
            int copyLen = Math.Min(pageData.Length - relativeOffset,
                (int)Math.Min(requestedLength, fileSize - requestedOffset));

            if (copyLen <= 0)
                return Array.Empty<byte>();

            var result = new byte[copyLen];
            Buffer.BlockCopy(pageData, relativeOffset, result, 0, copyLen);
            return result;
        }

        private void TrackPartialDownload(string virtualPath, long chunkBytes, long fileSize)
        {
            // FileSize is taken from the first chunk only, so later chunks keep that value even if
            // the size changes.
            var tracker = _partialDownloadTrackers.GetOrAdd(virtualPath, _ => new PartialDownloadTracker
            {
                FileSize = fileSize
            });
            Interlocked.Increment(ref tracker.ChunkCount);
            Interlocked.Add(ref tracker.TotalBytes, chunkBytes);
            tracker.LastActivity = DateTime.UtcNow;

            // Only the first chunk for a path starts the summary task; later chunks just refresh
            // LastActivity. The task polls every 3 s and exits once 2.5 s have passed with no new
            // chunk, then removes the tracker so the next read of that path starts a fresh
            // summary. The ChunkCount check and the increment are separate steps, so two racing
            // first chunks can both see 2 or both see 1.
            if (tracker.ChunkCount == 1)
            {
                // Schedule a delayed task that waits for inactivity, then logs the summary
                _ = Task.Run(async () =>
                {
                    // Wait until 2.5 seconds pass without new chunks
                    do
                    {
                        await Task.Delay(3000);
                    }
                    while ((DateTime.UtcNow - tracker.LastActivity).TotalMilliseconds < 2500);

                    if (_partialDownloadTrackers.TryRemove(virtualPath, out var finished))
                    {
                        var fileName = Path.GetFileName(virtualPath);
                        var fileMb = finished.FileSize / (1024.0 * 1024.0);
                        var fetchedMb = finished.TotalBytes / (1024.0 * 1024.0);
                        _debugConsoleService.AddMessage(DebugMessageCategory.FileDownload,
                            $"⬇ {fileName} — частичная загрузка: {finished.ChunkCount} кусков, {fetchedMb:F1} МБ из {fileMb:F1} МБ (файл не помещается в кэш)");
                    }
                });
            }
        }
    }
}
