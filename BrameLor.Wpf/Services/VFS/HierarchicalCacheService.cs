/*
 * Caches file bytes, per-path metadata and directory listings across three tiers: an in-process
 * IMemoryCache (L1), a local file cache (L2) and a network cache (L3). L3 is read only when it is
 * enabled and a cached network reading says the network is local. Each lookup takes the server's
 * last-modified time and falls through L1, L2 and L3 in that order. An L3 hit is copied into L2,
 * and an L2 or L3 hit is copied up into L1. L1 freshness is judged from a CreationTime kept per
 * key in the shared _accessStats dictionary, which store paths write after each L1 insert and
 * file-entry eviction callbacks delete. Server invalidation and full clearing rename L2 file:
 * entries to stale: keys, so the old bytes stay available for delta patching, while two timers
 * trim statistics and watch an approximate L1 byte counter.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Common.Interfaces;
using System.Net;
using System.Net.Sockets;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Сервис иерархического кэширования (L1/L2/L3)
/// </summary>
public class HierarchicalCacheService : IHierarchicalCacheService, IDisposable
{
    /// <summary>
    /// The cache is injected. ClearL1, the smart-cleanup fallback and the reflection part of
    /// GetL1Statistics act only when it is the concrete MemoryCache; otherwise they do nothing or
    /// report zeros.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    /// <summary>
    /// Several paths cast this to LocalFileCache to search keys by prefix or id. With any other
    /// implementation, ClearAllAsync falls back to a full clear and the metadata counts report
    /// zero.
    /// </summary>
    private readonly ILocalFileCache _localFileCache;
    private readonly INetworkCache _networkCache;
    /// <summary>
    /// Used only through IsLocalNetworkAsync, which reads a cached quality result and never waits
    /// for a new measurement.
    /// </summary>
    private readonly INetworkDetectionService _networkService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<HierarchicalCacheService> _logger;
    /// <summary>
    /// Built once in the constructor. L3NetworkCacheEnabled may already have been switched off
    /// there by the server-address check, so every later read of that flag reflects that decision.
    /// </summary>
    private readonly CacheConfiguration _cacheConfig;
    /// <summary>
    /// Timer callbacks run on thread-pool threads at the same time as request calls. This is why
    /// the byte counter is changed through Interlocked and the stats live in a
    /// ConcurrentDictionary.
    /// </summary>
    private readonly Timer _cleanupTimer;
    private readonly Timer _memoryMonitorTimer;
    /// <summary>
    /// Guards Dispose so the timers are released once; no other member checks it.
    /// </summary>
    private bool _disposed;

    // Динамическое управление памятью
    private long _totalSystemMemoryBytes = 0;
    /// <summary>
    /// The L1 byte budget set by InitializeMemoryManagement. The memory check and the monitor
    /// divide the current counter by it to get a usage ratio.
    /// </summary>
    private long _maxAllowedMemoryBytes = 0;
    /// <summary>
    /// A running estimate of the bytes held in L1. Each L1 store adds the entry's Size, and each
    /// eviction callback subtracts the same amount, so replacement or removal keeps the sum
    /// balanced. Metadata is counted as 1024 bytes and a directory listing as items*1024+512, not
    /// by their real footprint.
    /// </summary>
    private long _currentCacheSizeBytes = 0;
    
    // Статистика доступа для LRU
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CacheAccessStats> _accessStats = new();
    
    /// <summary>
    /// The order matters here. Configuration must be loaded before InitializeMemoryManagement,
    /// which reads MaxMemoryUsagePercent from it. Both timers start only after the limits exist.
    /// The cleanup timer first fires after CleanupIntervalMinutes (default 15) and then repeats at
    /// that interval; the memory monitor fires every two minutes.
    /// </summary>
    public HierarchicalCacheService(
        IMemoryCache memoryCache,
        ILocalFileCache localFileCache,
        INetworkCache networkCache,
        INetworkDetectionService networkService,
        IConfiguration configuration,
        ILogger<HierarchicalCacheService> logger)
    {
        _memoryCache = memoryCache;
        _localFileCache = localFileCache;
        _networkCache = networkCache;
        _networkService = networkService;
        _configuration = configuration;
        _logger = logger;
        
        // Загружаем конфигурацию с учетом кеширования
        _cacheConfig = LoadAdaptiveCacheConfiguration();
        
        // Инициализируем адаптивное управление памятью
        InitializeMemoryManagement();
        
        // Запускаем таймер для периодической очистки кэша
        _cleanupTimer = new Timer(PerformCacheCleanup, null, TimeSpan.FromMinutes(_cacheConfig.CleanupIntervalMinutes), TimeSpan.FromMinutes(_cacheConfig.CleanupIntervalMinutes));
        
        // Запускаем таймер для мониторинга памяти
        _memoryMonitorTimer = new Timer(MonitorMemoryUsage, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
        
        // The MB figures use integer division, so a budget of 819.2 MB is logged as 819.
        _logger.LogInformation("HierarchicalCacheService (CLIENT) инициализирован. L1: {L1Size}MB (макс. {MaxMem}MB), L2: {L2Size}MB, L3: {L3Enabled}",
            _cacheConfig.L1MemoryCacheSizeMB, _maxAllowedMemoryBytes / (1024 * 1024), _cacheConfig.L2LocalCacheSizeMB, _cacheConfig.L3NetworkCacheEnabled);
    }

    #region IHierarchicalCacheService Implementation

    /// <summary>
    /// Возвращает устаревшую (stale) копию файла из L2 для последующего delta-патчинга
    /// </summary>
    public async Task<byte[]?> GetStaleFileForDeltaAsync(Guid fileId, CancellationToken cancellationToken = default)
    {
        // In this class, stale entries come only from the file:→stale: rekey in
        // InvalidateFileFromServerAsync and ClearAllAsync, and they share the file key's
        // 32-hex-digit suffix. No freshness check applies: the caller gets whatever bytes were
        // last moved aside.
        var staleKey = GenerateStaleKey(fileId);

        try
        {
            var staleContent = await _localFileCache.GetAsync(staleKey, cancellationToken);
            // A null or zero-length result counts as absent, so callers get null rather than an
            // empty array. Exceptions from L2 are logged and also become null.
            if (staleContent != null && staleContent.Length > 0)
            {
                _logger.LogDebug("Stale-файл {FileId} найден в L2 для delta-патча ({Size} байт)", fileId, staleContent.Length);
                return staleContent;
            }

            _logger.LogDebug("Stale-файл {FileId} НЕ найден в L2, delta невозможна", fileId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении stale-файла {FileId} из L2", fileId);
            return null;
        }
    }

    /// <summary>
    /// Возвращает локальную копию файла из L1 или L2 для delta-загрузки на сервер
    /// </summary>
    public async Task<byte[]?> GetLocalFileForUploadDeltaAsync(Guid fileId, CancellationToken cancellationToken = default)
    {
        // Uses the file: key, so it finds the current copy but never a stale: one. Neither tier is
        // checked against the server time, because the copy only serves as the base for computing
        // an upload delta.
        var cacheKey = GenerateCacheKey(fileId);

        try
        {
            // L1 уровень - память
            if (_memoryCache.TryGetValue<byte[]>(cacheKey, out var l1Content) && l1Content != null && l1Content.Length > 0)
            {
                _logger.LogDebug("Файл {FileId} найден в L1 для upload-delta ({Size} байт)", fileId, l1Content.Length);
                return l1Content;
            }

            // L2 уровень - локальный файловый кэш
            var l2Content = await _localFileCache.GetAsync(cacheKey, cancellationToken);
            if (l2Content != null && l2Content.Length > 0)
            {
                _logger.LogDebug("Файл {FileId} найден в L2 для upload-delta ({Size} байт)", fileId, l2Content.Length);
                return l2Content;
            }

            _logger.LogDebug("Файл {FileId} НЕ найден в L1/L2, upload-delta невозможна", fileId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении файла {FileId} из L1/L2 для upload-delta", fileId);
            return null;
        }
    }

    /// <summary>
    /// Returns the first fresh copy found in L1, L2 or L3, or null on a miss or on any exception. A
    /// fresh hit from a lower tier is written back upward. The key's stats are then restamped with
    /// serverLastModified, so the next call with the same server time can be answered from L1.
    /// </summary>
    public async Task<byte[]?> GetFileWithValidationAsync(Guid fileVersionId, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        var cacheKey = GenerateCacheKey(fileVersionId);
        
        _logger.LogDebug("Поиск файла {FileVersionId} в многоуровневом кэше с валидацией", fileVersionId);
        
        try
        {
            // Используем переданное время сервера
            var serverTime = serverLastModified;
            
            // An L1 entry is trusted only when a matching stats record exists. For example, a
            // stats CreationTime of 10:00 with a serverLastModified of 10:05 is stale, while a
            // CreationTime of 10:05 or later passes. Removing the entry fires its eviction
            // callback, which subtracts its size and deletes the stats record.
            if (_memoryCache.TryGetValue<byte[]>(cacheKey, out var l1Content))
            {
                if (_accessStats.TryGetValue(cacheKey, out var l1CachedStats))
                {
                    // Сравнение должно быть ТОЧНО как в L2 кэше (IsFileCacheValid)
                    // Если CreationTime >= ServerTime - файл актуален
                    if (l1CachedStats.CreationTime >= serverTime)
                    {
                        _logger.LogDebug("Файл {FileVersionId} найден в L1 (память) и актуален", fileVersionId);
                        RecordCacheHit(cacheKey, CacheLevel.L1);
                        return l1Content;
                    }
                    else
                    {
                        _logger.LogDebug("Файл {FileVersionId} найден в L1 (память), но устарел (CreationTime={CreationTime} < ServerTime={ServerTime}) - инвалидируем",
                            fileVersionId, l1CachedStats.CreationTime, serverTime);
                        // Инвалидируем ТОЛЬКО L1, L2 имеет свою валидацию
                        // НЕ удаляем L2 здесь - он будет проверен ниже с IsFileCacheValid
                        _memoryCache.Remove(cacheKey);
                    }
                }
                else
                {
                    // Stats can be missing while the bytes are still in memory, because the
                    // periodic and aggressive cleanups delete old stats records without touching
                    // L1. Without a timestamp freshness cannot be proven, so the entry is
                    // discarded.
                    _logger.LogDebug("Файл {FileVersionId} найден в L1 (память), но статистика отсутствует - инвалидируем", fileVersionId);
                    // Инвалидируем ТОЛЬКО L1, L2 будет проверен ниже
                    _memoryCache.Remove(cacheKey);
                }
            }

            // L2 уровень - локальный файловый кэш с валидацией
            if (_localFileCache.IsFileCacheValid(cacheKey, serverTime))
            {
                // IsFileCacheValid applies L2's own freshness rules. A null read after a positive
                // check falls through to L3 instead of returning.
                var l2Content = await _localFileCache.GetAsync(cacheKey, cancellationToken);
                if (l2Content != null)
                {
                    _logger.LogDebug("Файл {FileVersionId} найден в L2 (актуальный)", fileVersionId);
                    // The hit is recorded before promotion. UpdateAccessStatsWithTime has to run
                    // after PromoteToL1Async, because storing in L1 can fire an eviction callback
                    // that deletes the stats record, and that record's CreationTime is what
                    // validates the promoted copy.
                    RecordCacheHit(cacheKey, CacheLevel.L2);
                    
                    // Пробуем поднять в L1, если файл подходит по размеру
                    await PromoteToL1Async(cacheKey, l2Content);
                    // Обновляем статистику со временем СЕРВЕРА
                    // Это установит CreationTime для L1, чтобы валидация при следующем вызове была успешной
                    UpdateAccessStatsWithTime(cacheKey, serverTime);
                    
                    return l2Content;
                }
            }
            else
            {
                // An invalid L2 file entry is deleted here. The metadata and directory-listing
                // paths only log their stale L2 entries and leave them in place.
                _logger.LogDebug("Файл {FileVersionId} в L2 кэше устарел, инвалидируем", fileVersionId);
                // Принудительно инвалидируем устаревший L2 кэш
                await _localFileCache.RemoveAsync(cacheKey, cancellationToken);
            }

            // L3 уровень - сетевой кэш (только в локальной сети)
            var useL3 = _cacheConfig.L3NetworkCacheEnabled && await IsLocalNetworkAsync();
            // IsLocalNetworkAsync returns false when no cached network reading exists, so L3 is
            // skipped on a cold start even when it is configured.
            if (useL3)
            {
                var l3Content = await _networkCache.GetAsync(cacheKey, cancellationToken);
                if (l3Content != null)
                {
                    _logger.LogDebug("Файл {FileVersionId} найден в L3 (сетевой кэш)", fileVersionId);
                    RecordCacheHit(cacheKey, CacheLevel.L3);
                    
                    // Сохраняем в L2 для быстрого доступа
                    var expiration = TimeSpan.FromHours(_cacheConfig.L2ExpirationHours);
                    // An L3 hit is copied into L2 with the normal L2 lifetime (default 12 hours)
                    // before promotion, so a later lookup can stop at L2 once L1 has evicted it.
                    await _localFileCache.SetAsync(cacheKey, l3Content, expiration, cancellationToken);
                    
                    // Пробуем поднять в L1
                    await PromoteToL1Async(cacheKey, l3Content);
                    // Обновляем статистику со временем СЕРВЕРА, иначе L1 будет всегда MISS
                    UpdateAccessStatsWithTime(cacheKey, serverTime);
                    
                    return l3Content;
                }
            }

            // RecordCacheMiss creates a stats record if none exists; this method sets only its
            // MissCount.
            _logger.LogDebug("Файл {FileVersionId} не найден в кэше", fileVersionId);
            RecordCacheMiss(cacheKey);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при поиске файла {FileVersionId} в кэше", fileVersionId);
            return null;
        }
    }

    /// <summary>
    /// Writes the content to the tiers chosen by size and priority, and deletes it from the tiers
    /// not chosen, so no older copy survives in a tier the new content skips. Stats are then
    /// stamped with serverLastModified, which lets the L1 copy pass GetFileWithValidationAsync. Any
    /// stale: copy is then deleted because a fresh one now exists. Exceptions are logged and
    /// swallowed, so the caller cannot tell what was stored.
    /// </summary>
    public async Task SetFileAsync(Guid fileVersionId, byte[] content, DateTime serverLastModified, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default)
    {
        var cacheKey = GenerateCacheKey(fileVersionId);
        
        _logger.LogDebug("Сохранение файла {FileVersionId} в кэш, размер: {Size} байт, приоритет: {Priority}",
            fileVersionId, content.Length, priority);

        try
        {
            // Определяем стратегию кэширования по размеру и приоритету
            var strategy = DetermineCachingStrategy(content.Length, priority);
            
            // Проверяем доступность памяти перед сохранением в L1
            var memoryAvailable = await CheckMemoryAvailabilityAsync(content.Length);
            // The memory check runs even when the strategy already excluded L1, and it may start
            // an aggressive cleanup as a side effect. It returns false only when the cache is both
            // projected over its budget and already above the cleanup threshold.
            if (!memoryAvailable)
            {
                _logger.LogWarning("Недостаточно памяти для L1 кэширования файла {FileVersionId} размером {Size} байт, используем только L2/L3", 
                    fileVersionId, content.Length);
                strategy.UseL1 = false; // Полностью отключаем L1 при нехватке памяти
            }

            // Сохраняем в L1 (память) только если достаточно памяти
            if (strategy.UseL1)
            {
                // StoreInL1Async applies SmallFileSizeThreshold itself and has the final say. A
                // High-priority file the strategy accepted up to 20 MB is not kept in L1 when it
                // is larger than that threshold (10 MB by default); any old L1 copy is removed
                // instead.
                await StoreInL1Async(cacheKey, content, priority);
            }
            else
            {
                // Удаляем из L1, если данные там были (устаревшая копия)
                _memoryCache.Remove(cacheKey);
            }

            // Сохраняем в L2 (локальный файловый кэш)
            if (strategy.UseL2)
            {
                // L2 keeps the entry for L2ExpirationHours, which defaults to 12.
                await StoreInL2Async(cacheKey, content, priority, cancellationToken);
            }
            else
            {
                // Удаляем из L2, если данные там были
                await _localFileCache.RemoveAsync(cacheKey, cancellationToken);
            }

            // Обновляем статистику
            UpdateAccessStatsWithTime(cacheKey, serverLastModified);
            
            _logger.LogDebug("Файл {FileVersionId} сохранен в кэш с временем сервера {ServerTime}", 
                fileVersionId, serverLastModified);

            // Удаляем stale-файл из L2, так как получен свежий файл с сервера
            var staleKey = GenerateStaleKey(fileVersionId);
            // Once the fresh copy is written, the stale: copy is deleted.
            // GetStaleFileForDeltaAsync then returns null for this id until the next server
            // invalidation moves the file: copy aside again.
            await _localFileCache.RemoveAsync(staleKey, cancellationToken);

            _logger.LogDebug("Файл {FileVersionId} сохранен в кэш: L1={UseL1}, L2={UseL2}, L3={UseL3}",
                fileVersionId, strategy.UseL1, strategy.UseL2, strategy.UseL3);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении файла {FileVersionId} в кэш", fileVersionId);
        }
    }

    /// <summary>
    /// Only the first five ids are used, and at most MaxConcurrentPrefetch (default 2) run at once.
    /// The sequence is enumerated once for the log count and again for the work. A
    /// MaxConcurrentPrefetch of zero or less makes the SemaphoreSlim constructor throw, and the
    /// catch logs it. Cancellation makes the waits throw, which surfaces through Task.WhenAll and
    /// is logged, not rethrown.
    /// </summary>
    public async Task PrefetchRelatedFilesAsync(IEnumerable<Guid> relatedFileIds, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Предзагрузка {Count} связанных файлов", relatedFileIds.Count());
        
        try
        {
            // Ограничиваем количество параллельных запросов
            var semaphore = new SemaphoreSlim(_cacheConfig.MaxConcurrentPrefetch, _cacheConfig.MaxConcurrentPrefetch);
            
            var tasks = relatedFileIds.Take(5).Select(async fileId => // Максимум 5 файлов для предзагрузки
            {
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    await PrefetchFileAsync(fileId, cancellationToken);
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            _logger.LogDebug("Предзагрузка завершена");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при предзагрузке файлов");
        }
    }

    /// <summary>
    /// Removes every key tied to the file from L1, L2 and the stats, and then deletes its stale:
    /// copy. Afterwards no delta base remains, unlike after InvalidateFileFromServerAsync.
    /// </summary>
    public async Task InvalidateFileAsync(Guid fileId, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Локальная инвалидация кэша для файла {FileId} (L1 + L2 file: + L2 stale:)", fileId);

        try
        {
            var allL1Keys = GenerateCacheKeysForFile(fileId);
            // The removals for all collected keys run concurrently. If one L2 removal throws,
            // Task.WhenAll rethrows after all of them finish, so the stale: deletion below is
            // skipped and the error is only logged.
            await Task.WhenAll(allL1Keys.Select(async key =>
            {
                // Удаляем из L1 (память)
                _memoryCache.Remove(key);

                await _localFileCache.RemoveAsync(key, cancellationToken);

                // Удаляем из статистики
                _accessStats.TryRemove(key, out _);
            }));

            var staleKey = GenerateStaleKey(fileId);
            await _localFileCache.RemoveAsync(staleKey, cancellationToken);

            _logger.LogDebug("Локальная инвалидация кэша для файла {FileId} завершена", fileId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при локальной инвалидации кэша файла {FileId}", fileId);
        }
    }

    /// <summary>
    /// Серверная инвалидация кэша для файла: L1 remove + L2 file:→stale: rekey.
    /// Файл перемещается в stale для последующего delta-патчинга,
    /// а не удаляется полностью. Если файл не в L2 (TTL истёк) - ничего не делаем,
    /// следующий GetFile сделает fresh download.
    /// </summary>
    public async Task InvalidateFileFromServerAsync(Guid fileId, CancellationToken cancellationToken = default)
    {
        // L1 entries and their stats are dropped, but the L2 copy is renamed rather than deleted,
        // so its bytes remain as a base for GetStaleFileForDeltaAsync. Only the main file: key is
        // rekeyed. Other keys found by GenerateCacheKeysForFile leave L1 and the stats but stay in
        // L2.
        _logger.LogDebug("Серверная инвалидация кэша для файла {FileId} (L1 удаление + L2 rekey file:->stale:)", fileId);

        try
        {
            // L1: просто удаляем — никакого preserve
            var allL1Keys = GenerateCacheKeysForFile(fileId);
            foreach (var key in allL1Keys)
            {
                _memoryCache.Remove(key);
                _accessStats.TryRemove(key, out _);
            }

            // L2: file: → stale: (rekey сохраняет байты, для последующей delta-синхронизации)
            var fileKey = GenerateCacheKey(fileId);
            var staleKey = GenerateStaleKey(fileId);

            // When RekeyAsync returns false no stale: entry exists, so GetStaleFileForDeltaAsync
            // will return null for this id.
            if (await _localFileCache.RekeyAsync(fileKey, staleKey, cancellationToken))
            {
                _logger.LogDebug("Серверная инвалидация: файл {FileId} перемещён в stale (L2 file:->stale:)", fileId);
            }
            else
            {
                _logger.LogDebug("Серверная инвалидация: файл {FileId} не найден в L2 (TTL истёк или файл слишком большой для L2), stale не создан", fileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при серверной инвалидации кэша файла {FileId}", fileId);
        }
    }

    /// <summary>
    /// The file invalidation runs first and the metadata invalidation second. Each catches its own
    /// exceptions, so a failure in the first does not stop the second.
    /// </summary>
    public async Task InvalidateFileAndMetadataAsync(Guid fileId, string virtualPath, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Инвалидация кэша файла {FileId} и метаданных {VirtualPath}", fileId, virtualPath);
        
        try
        {
            // Инвалидируем файл
            await InvalidateFileAsync(fileId, cancellationToken);
            
            // Инвалидируем метаданные
            await InvalidateMetadataAsync(virtualPath, cancellationToken);
            
            _logger.LogDebug("Инвалидация кэша файла {FileId} и метаданных {VirtualPath} завершена", fileId, virtualPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при инвалидации кэша файла {FileId} и метаданных {VirtualPath}", fileId, virtualPath);
        }
    }

    /// <summary>
    /// L3 statistics are fetched only when L3 is enabled and the network is currently judged local;
    /// otherwise an empty L3 object adds zeros to the totals. Any exception yields an empty
    /// CacheStatistics instead of propagating.
    /// </summary>
    public async Task<CacheStatistics> GetCacheStatisticsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var l1Stats = GetL1Statistics();
            var l2Stats = await _localFileCache.GetStatisticsAsync(cancellationToken);
            var l3Stats = _cacheConfig.L3NetworkCacheEnabled && await IsLocalNetworkAsync() 
                ? await _networkCache.GetStatisticsAsync(cancellationToken)
                : new CacheLevel3Statistics();

            return new CacheStatistics
            {
                L1Memory = l1Stats,
                L2Local = l2Stats,
                L3Network = l3Stats,
                TotalHits = l1Stats.Hits + l2Stats.Hits + l3Stats.Hits,
                TotalMisses = l1Stats.Misses + l2Stats.Misses + l3Stats.Misses,
                HitRatio = CalculateOverallHitRatio(l1Stats, l2Stats, l3Stats)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении статистики кэша");
            return new CacheStatistics();
        }
    }

    /// <summary>
    /// Число путей с метаданными и со списками содержимого папок в L2
    /// </summary>
    public Task<(int MetadataEntries, int DirectoryListings)> GetFileMetadataCacheStatsAsync()
    {
        // Both counts come from key-prefix scans of the concrete LocalFileCache; with any other L2
        // implementation they are zero. The returned task is already completed.
        if (_localFileCache is not LocalFileCache localCache)
            return Task.FromResult((0, 0));
        return Task.FromResult((localCache.FindKeysWithPrefix("metadata:").Count, localCache.FindKeysWithPrefix("dircontents:").Count));
    }

    /// <summary>
    /// File bytes are kept: each L2 file: key is renamed to the stale: key with the same suffix.
    /// Metadata and directory listings are deleted because they serve no purpose as delta bases. L1
    /// and the access stats are emptied, so every later validated lookup misses until content is
    /// stored again.
    /// </summary>
    public async Task ClearAllAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Начинается полная очистка кэша (file:* → stale:* через Rekey, metadata/dircontents удаляются)");

        try
        {
            // 1. L1 Memory: очищаем полностью
            ClearL1();

            // 2. L2 Local: переводим все file:* → stale:* через Rekey (байты сохраняются)
            //    metadata:* и dircontents:* удаляются (не нужны для delta)
            if (_localFileCache is LocalFileCache localCache)
            {
                // 2a. Перемещаем file:* → stale:* (основной контент для delta)
                var fileKeys = localCache.FindKeysWithPrefix("file:");
                int rekeyedCount = 0;
                foreach (var fileKey in fileKeys)
                {
                    // Cutting off "file:" and prepending "stale:" gives exactly what
                    // GenerateStaleKey builds for the same id, so GetStaleFileForDeltaAsync finds
                    // the moved entry. A failed rekey only leaves that key out of the count.
                    var staleKey = "stale:" + fileKey["file:".Length..];
                    if (await _localFileCache.RekeyAsync(fileKey, staleKey, cancellationToken))
                    {
                        rekeyedCount++;
                    }
                }

                // 2b. Удаляем metadata:* и dircontents:* (не нужны для delta)
                var metaKeys = localCache.FindKeysWithPrefix("metadata:", "dircontents:");
                foreach (var key in metaKeys)
                {
                    await _localFileCache.RemoveAsync(key, cancellationToken);
                }

                _logger.LogInformation(
                    "ClearAllAsync: {RekeyCount}/{FileCount} file:→stale: rekeyed, {MetaCount} metadata/dircontents удалено",
                    rekeyedCount, fileKeys.Count, metaKeys.Count);
            }
            else
            {
                // Fallback: полная очистка если интерфейс не LocalFileCache
                await _localFileCache.ClearAsync(cancellationToken);
                _logger.LogWarning("ClearAllAsync: fallback к полной очистке L2 (включая stale)");
            }

            // 3. Очищаем статистику доступа (обнуляет hit/miss)
            _accessStats.Clear();

            _logger.LogInformation("Полная очистка кэша завершена");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при очистке кэша");
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Загружает адаптивную конфигурацию кэша с учетом конфигурации кеширования
    /// </summary>
    private CacheConfiguration LoadAdaptiveCacheConfiguration()
    {
        // Each value falls back to the default shown when its configuration key is absent.
        // SmallFileSizeThreshold bounds L1 file storage, and LargeFileSizeThreshold bounds L2 for
        // priorities below High. MaxMemoryUsagePercent is a fraction (0.05 is 5%), and
        // AggressiveCleanupThreshold is a fraction of the L1 budget.
        var cacheConfig = new CacheConfiguration
        {
            L1MemoryCacheSizeMB = _configuration.GetValue<int>("VFS:Cache:L1MemoryCacheSizeMB", 256),
            L2LocalCacheSizeMB = _configuration.GetValue<int>("VFS:Cache:L2LocalCacheSizeMB", 2048),
            L3NetworkCacheEnabled = _configuration.GetValue<bool>("VFS:Cache:L3NetworkCacheEnabled", true),
            SmallFileSizeThreshold = _configuration.GetValue<int>("VFS:Cache:SmallFileSizeThreshold", 10485760), // 10MB
            LargeFileSizeThreshold = _configuration.GetValue<int>("VFS:Cache:LargeFileSizeThreshold", 104857600), // 100MB
            CleanupIntervalMinutes = _configuration.GetValue<int>("VFS:Cache:CleanupIntervalMinutes", 15),
            MaxConcurrentPrefetch = _configuration.GetValue<int>("VFS:Cache:MaxConcurrentPrefetch", 2),
            L1ExpirationMinutes = _configuration.GetValue<int>("VFS:Cache:L1ExpirationMinutes", 30),
            L2ExpirationHours = _configuration.GetValue<int>("VFS:Cache:L2ExpirationHours", 12),
            L3ExpirationDays = _configuration.GetValue<int>("VFS:Cache:L3ExpirationDays", 3),
            MaxMemoryUsagePercent = _configuration.GetValue<double>("VFS:Cache:MaxMemoryUsagePercent", 0.05),
            AggressiveCleanupThreshold = _configuration.GetValue<double>("VFS:Cache:AggressiveCleanupThreshold", 0.8)
        };

        // Автоматическое отключение L3 сетевого кеша, если сервер не в локальной сети.
        // L3 кеш должен использоваться только когда клиент и сервер в одной ЛС.
        if (cacheConfig.L3NetworkCacheEnabled)
        {
            try
            {
                // Получаем базовый URL сервера из конфигурации (берём из ApiSettings:BaseUrl)
                var baseUrl = _configuration.GetValue<string>("ApiSettings:BaseUrl", "");
                // An empty base URL leaves L3 enabled, and so does a host given as a name rather
                // than an IP literal, since only literal addresses are classified. A private or
                // loopback IPv4 literal keeps L3 on; a public IPv4 literal or any IPv6 literal
                // turns it off.
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    // A base URL that is not a valid absolute URI makes the Uri constructor throw,
                    // and the catch below then disables L3 as well.
                    var uri = new Uri(baseUrl);
                    if (IPAddress.TryParse(uri.Host, out var serverIp))
                    {
                        // Если IP сервера НЕ в приватной сети - отключаем L3
                        if (!IsPrivateIpAddress(serverIp))
                        {
                            cacheConfig.L3NetworkCacheEnabled = false;
                            _logger.LogInformation("L3 кеш автоматически отключен: сервер {ServerIp} на публичном IP, клиент не в локальной сети. " +
                                                   "L3 работает только в ЛС (192.168.x.x, 10.x.x.x, 172.16-31.x.x)", uri.Host);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Не удалось определить тип IP сервера для авто-отключения L3 кеша. L3 кеш автоматически отключен.");
                cacheConfig.L3NetworkCacheEnabled = false;
            }
        }
        
        return cacheConfig;
    }

    /// <summary>
    /// Инициализирует управление памятью
    /// </summary>
    private void InitializeMemoryManagement()
    {
        // The L1 budget is the smaller of a share of available memory and the configured absolute
        // limit. With 16 GB reported and the defaults of 0.05 and 1024 MB, the share is about 819
        // MB and wins. A machine reporting 2 GB is raised to the 4 GB floor, which gives about 205
        // MB.
        try
        {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            // TotalAvailableMemoryBytes is the memory the GC considered available as of its last
            // collection.
            var gcInfo = GC.GetGCMemoryInfo();
            
            _totalSystemMemoryBytes = Math.Max(4L * 1024 * 1024 * 1024, gcInfo.TotalAvailableMemoryBytes); // Минимум 4GB
            
            // Получаем лимит из конфигурации
            var configCacheLimitMB = _configuration.GetValue<int>("VFS:Cache:MaxCacheSizeMB", 1024);
            
            // Используем минимум из процента от памяти и абсолютного лимита кэша
            var memoryBasedLimit = (long)(_totalSystemMemoryBytes * _cacheConfig.MaxMemoryUsagePercent);
            var configBasedLimit = configCacheLimitMB * 1024L * 1024L;
            _maxAllowedMemoryBytes = Math.Min(memoryBasedLimit, configBasedLimit);
            
            _logger.LogInformation("Инициализация управления памятью: общая память ~{TotalGB}GB, макс. для кэша: {MaxCacheMB}MB",
                _totalSystemMemoryBytes / (1024 * 1024 * 1024), _maxAllowedMemoryBytes / (1024 * 1024));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось определить параметры памяти, используем значения по умолчанию");
            // Fallback значения
            _totalSystemMemoryBytes = 8L * 1024 * 1024 * 1024; // 8GB fallback
            // If probing fails, the budget is a fixed 256 MB, independent of the configured
            // MaxCacheSizeMB.
            _maxAllowedMemoryBytes = 256L * 1024 * 1024; // 256MB fallback
        }
    }

    /// <summary>
    /// Проверяет доступность памяти для нового кэша
    /// </summary>
    private async Task<bool> CheckMemoryAvailabilityAsync(long newFileSize)
    {
        try
        {
            // Проверяем, не превысим ли мы лимит с учетом нового файла
            var currentCacheSize = Interlocked.Read(ref _currentCacheSizeBytes);
            // Take an 800 MB budget. 700 MB cached plus a 200 MB file projects 900 MB, and the
            // ratio 0.875 exceeds the default 0.8, so cleanup runs and L1 is refused. 500 MB
            // cached plus a 400 MB file also projects 900 MB, but the ratio of 0.625 is below the
            // threshold, so the method returns true.
            var projectedCacheSize = currentCacheSize + newFileSize;
            
            if (projectedCacheSize > _maxAllowedMemoryBytes)
            {
                var usageRatio = (double)currentCacheSize / _maxAllowedMemoryBytes;
                
                if (usageRatio > _cacheConfig.AggressiveCleanupThreshold)
                {
                    _logger.LogWarning("Превышен порог использования кэша ({Usage:P1}, {CacheMB:F1}MB / {LimitMB}MB), запускаем агрессивную очистку", 
                        usageRatio, currentCacheSize / 1024.0 / 1024.0, _maxAllowedMemoryBytes / (1024 * 1024));
                    
                    // The caller awaits this cleanup, so the write is delayed by it. The new file
                    // is kept out of L1 even if the cleanup freed enough room.
                    await PerformAggressiveCleanupAsync();
                    return false; // После очистки не используем L1
                }
            }
            
            return true; // Можно использовать L1
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при проверке доступности памяти");
            return false; // В случае ошибки не используем L1
        }
    }

    /// <summary>
    /// Выполняет агрессивную очистку кэша при нехватке памяти
    /// </summary>
    private async Task PerformAggressiveCleanupAsync()
    {
        // First trims the least-used half of the L1 candidates, then drops stats records not
        // accessed for 30 minutes. Dropping the stats record of a file still in L1 makes the next
        // validated lookup discard that copy, because L1 hits need a stats timestamp.
        try
        {
            _logger.LogInformation("Начинается агрессивная очистка кэша");
            
            // Очищаем L1 кэш (память) - удаляем только не критичные элементы
            await PerformSmartL1CleanupAsync();
            
            // Очищаем старые записи статистики
            var cutoffTime = DateTime.UtcNow.AddMinutes(-30);
            var keysToRemove = _accessStats.Where(kvp => kvp.Value.LastAccessed < cutoffTime)
                                          .Select(kvp => kvp.Key)
                                          .ToList();
            
            foreach (var key in keysToRemove)
            {
                _accessStats.TryRemove(key, out _);
            }
            
            _logger.LogInformation("Агрессивная очистка завершена, удалено записей статистики: {Count}", keysToRemove.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при агрессивной очистке кэша");
        }
    }

    /// <summary>
    /// Выполняет умную очистку L1 кэша, удаляя наименее важные элементы
    /// </summary>
    private async Task PerformSmartL1CleanupAsync()
    {
        // Candidates are only stats records whose last hit came from L1, so entries that were
        // stored but never served from L1 are not considered. They are sorted oldest LastAccessed
        // first, with lower AccessCount breaking ties. Half are removed using integer division: 5
        // candidates lose 2, and a single candidate loses none.
        try
        {
            // Получаем элементы, отсортированные по приоритету удаления (LRU + количество обращений)
            var cacheStats = _accessStats
                .Where(kvp => kvp.Value.LastHitLevel == CacheLevel.L1) // Только L1 элементы
                .OrderBy(kvp => kvp.Value.LastAccessed) // Сначала старые
                .ThenBy(kvp => kvp.Value.AccessCount)   // Потом с меньшим количеством обращений
                .Select(kvp => kvp.Key)
                .ToList();
            
            // Удаляем половину L1 элементов (самые неиспользуемые)
            var keysToRemove = cacheStats.Take(cacheStats.Count / 2).ToList();
            
            // Each removal fires the entry's eviction callback, which subtracts its size from
            // _currentCacheSizeBytes; for file entries it also deletes the stats record.
            foreach (var key in keysToRemove)
            {
                // Удаляем из L1 кэша
                _memoryCache.Remove(key);
            }
            
            _logger.LogDebug("Умная очистка L1: удалено {RemovedCount} из {TotalCount} элементов", 
                keysToRemove.Count, cacheStats.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при умной очистке L1, выполняем полную очистку");
            
            // Fallback: полная очистка L1 если умная очистка не удалась
            if (_memoryCache is MemoryCache memCache)
            {
                // The fallback empties L1 only when the injected cache is the concrete
                // MemoryCache.
                memCache.Clear();
            }
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Мониторинг использования памяти
    /// </summary>
    private void MonitorMemoryUsage(object? state)
    {
        // Runs on a timer thread every two minutes. Above the threshold it starts an aggressive
        // cleanup on the thread pool without awaiting it; below the threshold it only logs.
        try
        {
            var currentCacheSize = Interlocked.Read(ref _currentCacheSizeBytes);
            // A zero budget gives a ratio of 0, so cleanup is never triggered in that case. For
            // example, 700 MB of an 800 MB budget gives 0.875, which is above the default 0.8.
            var usagePercentage = _maxAllowedMemoryBytes > 0 ? (double)currentCacheSize / _maxAllowedMemoryBytes : 0;
            
            if (usagePercentage > _cacheConfig.AggressiveCleanupThreshold)
            {
                _logger.LogWarning("Высокое использование кэша: {Usage:P1} ({CacheMB:F1}MB / {LimitMB}MB)", 
                    usagePercentage, currentCacheSize / 1024.0 / 1024.0, _maxAllowedMemoryBytes / (1024 * 1024));
                
                // Запускаем агрессивную очистку в фоне
                _ = Task.Run(async () => await PerformAggressiveCleanupAsync());
            }
            else
            {
                _logger.LogDebug("Использование кэша: {Usage:P1} ({CacheMB:F1}MB / {LimitMB}MB)", 
                    usagePercentage, currentCacheSize / 1024.0 / 1024.0, _maxAllowedMemoryBytes / (1024 * 1024));
            }
            
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при мониторинге памяти");
        }
    }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens. GenerateCacheKeysForFile
    /// searches for that form, and ClearAllAsync depends on it when swapping the prefix.
    /// </summary>
    private static string GenerateCacheKey(Guid fileVersionId)
    {
        return $"file:{fileVersionId:N}";
    }

    /// <summary>
    /// Uses the same id format as the file: key, so the two keys differ only in their prefix.
    /// </summary>
    private static string GenerateStaleKey(Guid fileId)
    {
        return $"stale:{fileId:N}";
    }

    /// <summary>
    /// Генерирует все возможные ключи кэша для файла (guid-ключ + path-ключи)
    /// </summary>
    private List<string> GenerateCacheKeysForFile(Guid fileId)
    {
        // Collects keys from the stats dictionary by a case-insensitive substring match on the
        // 32-digit id. It then adds the L2 keys the concrete LocalFileCache reports for the id,
        // and always includes the main file: key. An L1 entry with no stats record is found only
        // if it uses the main key. Except skips keys already gathered and duplicates in the L2
        // list.
        var keys = new List<string>();
        
        // Основной ключ на основе fileId
        var fileIdString = fileId.ToString("N");
        
        // Ищем все ключи, которые могут содержать этот fileId
        var allCacheKeys = _accessStats.Keys.Where(key => key.Contains(fileIdString, StringComparison.OrdinalIgnoreCase)).ToList();
        keys.AddRange(allCacheKeys);

        // Также ищем файлы в L2 кэше, которые могут соответствовать этому fileId
        if (_localFileCache is LocalFileCache localCache)
        {
            var l2Keys = localCache.FindKeysByFileId(fileId);
            keys.AddRange(l2Keys.Except(keys)); // Добавляем только те, которых нет в списке L1
        }
        
        // Добавляем основной ключ из fileId, если его еще нет
        var mainKey = GenerateCacheKey(fileId);
        if (!keys.Contains(mainKey))
        {
            keys.Add(mainKey);
        }

        return keys;
    }

    /// <summary>
    /// With the default thresholds of 10 MB and 100 MB: a 5 MB Normal file goes to L1 and L2, and a
    /// 15 MB Normal file goes to L2 only. A 15 MB High file qualifies for L1 and L2, and a 150 MB
    /// High file goes to L2. A 150 MB Normal file goes nowhere, and SetFileAsync then deletes any
    /// older copies. Priorities compare by enum order, so any value at or above High counts.
    /// </summary>
    private CachingStrategy DetermineCachingStrategy(long fileSize, CachePriority priority)
    {
        var strategy = new CachingStrategy();

        // Маленькие файлы - в L1, файлы с высоким приоритетом - до 20MB в память
        if (fileSize <= _cacheConfig.SmallFileSizeThreshold || (priority >= CachePriority.High && fileSize <= 20 * 1024 * 1024))
        {
            strategy.UseL1 = true;
        }

        // Файлы до определенного размера или с высоким приоритетом - в L2
        if (fileSize <= _cacheConfig.LargeFileSizeThreshold || priority >= CachePriority.High)
        {
            strategy.UseL2 = true;
        }

        // Не используем L3 при отдаче клиенту, так как L3 (UNC) используется клиентом для чтения напрямую
        strategy.UseL3 = false;

        return strategy;
    }

    /// <summary>
    /// Treats the network as local only from an already cached quality reading, so the call never
    /// waits for a new network test. With no valid cached reading, or on any exception, it returns
    /// false. Offline is grouped with the two local types, so an offline reading still allows L3
    /// lookups.
    /// </summary>
    private async Task<bool> IsLocalNetworkAsync()
    {
        try
        {
            // Сначала быстрая проверка кэша без полного теста
            if (_networkService.HasValidNetworkQualityCache())
            {
                var quality = await _networkService.GetNetworkQualityAsync(false, default);
                return quality.NetworkType == NetworkType.Offline ||
                       quality.NetworkType == NetworkType.LocalFast ||
                       quality.NetworkType == NetworkType.LocalStandard;
            }
            
            // Если нет актуального кэша - возвращаем false без блокировки
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Проверяет, является ли IP-адрес частным (локальной сетью)
    /// </summary>
    private static bool IsPrivateIpAddress(IPAddress ipAddress)
    {
        // Проверяем только IPv4
        if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            return false;

        // For IPv4, GetAddressBytes returns four bytes in network order, so bytes[0] is the first
        // octet. The 172 check covers second octets 16 through 31: 172.20.x.x matches and
        // 172.32.x.x does not.
        var bytes = ipAddress.GetAddressBytes();

        // 10.0.0.0 - 10.255.255.255
        if (bytes[0] == 10)
            return true;

        // 172.16.0.0 - 172.31.255.255
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            return true;

        // 192.168.0.0 - 192.168.255.255
        if (bytes[0] == 192 && bytes[1] == 168)
            return true;

        // 127.0.0.0 - 127.255.255.255 (loopback)
        if (bytes[0] == 127)
            return true;

        return false;
    }

    /// <summary>
    /// Only files up to SmallFileSizeThreshold are stored; for larger ones any L1 copy is removed
    /// so no older version remains. The entry expires L1ExpirationMinutes (default 30) after it is
    /// stored, however often it is read. Size counts toward the injected cache's SizeLimit when one
    /// is configured.
    /// </summary>
    private async Task StoreInL1Async(string cacheKey, byte[] content, CachePriority priority)
    {
        if (content.Length > _cacheConfig.SmallFileSizeThreshold)
        {
            _logger.LogDebug("Файл слишком большой для L1 кэша: {Size} байт", content.Length);
            _memoryCache.Remove(cacheKey);
            return;
        }

        var contentSize = content.Length;

        var options = new MemoryCacheEntryOptions
        {
            Size = contentSize,
            Priority = ConvertToCacheItemPriority(priority),
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(_cacheConfig.L1ExpirationMinutes)
        };

        // Используем переменную contentSize вместо захвата content
        options.RegisterPostEvictionCallback((key, value, reason, state) =>
        {
            // Runs for every eviction reason, including a Set that replaces the key and an
            // explicit Remove, so the counter drops by exactly what was added. This callback
            // deletes the stats record, which is why callers write stats only after storing.
            Interlocked.Add(ref _currentCacheSizeBytes, -contentSize);
            if (key is string evictedKey)
            {
                _accessStats.TryRemove(evictedKey, out _);
            }
        });

        _ = _memoryCache.Set(cacheKey, content, options);

        // The counter rises only after Set. If Set replaced an existing entry, that entry's
        // callback subtracts its own size, so the net change is the difference between the two
        // sizes.
        Interlocked.Add(ref _currentCacheSizeBytes, contentSize);
        
        await Task.CompletedTask;
    }

    private async Task StoreInL2Async(string cacheKey, byte[] content, CachePriority priority, CancellationToken cancellationToken)
    {
        var expiration = TimeSpan.FromHours(_cacheConfig.L2ExpirationHours);
        
        await _localFileCache.SetAsync(cacheKey, content, expiration, cancellationToken);
    }

    /// <summary>
    /// Files above SmallFileSizeThreshold are skipped, so large L2 or L3 hits are served without
    /// entering L1. Smaller ones are stored with Normal priority, whatever priority they were first
    /// cached with.
    /// </summary>
    private async Task PromoteToL1Async(string cacheKey, byte[] content)
    {
        if (content.Length <= _cacheConfig.SmallFileSizeThreshold)
        {
            await StoreInL1Async(cacheKey, content, CachePriority.Normal);
        }
    }

    private async Task PromoteToL2Async(string cacheKey, byte[] content, CancellationToken cancellationToken)
    {
        await StoreInL2Async(cacheKey, content, CachePriority.Normal, cancellationToken);
    }

    /// <summary>
    /// Checks L1 only and without freshness, so a file held only in L2 counts as absent here.
    /// </summary>
    private bool IsFileInCache(Guid fileVersionId)
    {
        var cacheKey = GenerateCacheKey(fileVersionId);
        return _memoryCache.TryGetValue(cacheKey, out _);
    }

    /// <summary>
    /// Быстрая проверка - есть ли файл локально в любом кэше (L1 или L2)
    /// ВАЖНО: Файл не проверяется на актуальность, только на присутствие!
    /// Используется для быстрой загрузки по клику, когда нужно просто открыть
    /// </summary>
    /// <param name="fileId">ID файла</param>
    /// <returns>true если файл есть в L1 или L2 кэше</returns>
    public bool IsFileCachedLocally(Guid fileId)
    {
        // Checks presence only. An expired L1 entry is already gone from MemoryCache, but an L2
        // entry is reported whatever the server's current version is; ContainsFile decides L2
        // presence.
        var cacheKey = GenerateCacheKey(fileId);
        
        // Проверяем L1 (память)
        if (_memoryCache.TryGetValue(cacheKey, out _))
        {
            return true;
        }
        
        // Проверяем L2 (локальный файловый кэш)
        return _localFileCache.ContainsFile(cacheKey);
    }

    private async Task PrefetchFileAsync(Guid fileVersionId, CancellationToken cancellationToken)
    {
        try
        {
            // Only L1 presence is checked before skipping.
            if (IsFileInCache(fileVersionId))
            {
                _logger.LogDebug("Файл {FileVersionId} уже в кэше, пропускаем предзагрузку", fileVersionId);
                return;
            }

            _logger.LogDebug("Предзагрузка файла {FileVersionId} (требуется интеграция с VFS API)", fileVersionId);
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при предзагрузке файла {FileVersionId}", fileVersionId);
        }
    }

    /// <summary>
    /// Updates LastAccessed and AccessCount without touching CreationTime, so an access alone never
    /// makes an L1 entry look fresh. The update delegate changes the existing record in place
    /// rather than replacing it.
    /// </summary>
    private void RecordAccess(string cacheKey)
    {
        _accessStats.AddOrUpdate(cacheKey, 
            new CacheAccessStats 
            { 
                LastAccessed = DateTime.UtcNow, 
                AccessCount = 1 
            }, 
            (_, existing) =>
            {
                existing.LastAccessed = DateTime.UtcNow;
                existing.AccessCount++;
                return existing;
            });
    }

    /// <summary>
    /// Sets CreationTime to the server time passed in, which is the value L1 validation compares
    /// against: a later lookup passes only if its serverLastModified is not newer. AccessCount
    /// rises too, so stores count as accesses in the statistics.
    /// </summary>
    private void UpdateAccessStatsWithTime(string cacheKey, DateTime serverTime)
    {
        _accessStats.AddOrUpdate(cacheKey,
            new CacheAccessStats
            {
                LastAccessed = DateTime.UtcNow,
                CreationTime = serverTime,  // Сохраняем время создания файла на сервере
                AccessCount = 1
            },
            (_, existing) =>
            {
                existing.LastAccessed = DateTime.UtcNow;
                existing.CreationTime = serverTime;  // Обновляем CreationTime при каждом обращении
                existing.AccessCount++;
                return existing;
            });

        _logger.LogDebug("Обновлена статистика доступа для {CacheKey}, LastAccessed={LastAccessed}, CreationTime={ServerTime}",
            cacheKey, DateTime.UtcNow, serverTime);
    }

    /// <summary>
    /// Changes only LastHitLevel and HitCount. PerformSmartL1CleanupAsync and GetL1Statistics
    /// filter on LastHitLevel, so a key last served from L2 is not an L1 cleanup candidate even
    /// after it has been promoted.
    /// </summary>
    private void RecordCacheHit(string cacheKey, CacheLevel level)
    {
        _accessStats.AddOrUpdate(cacheKey,
            new CacheAccessStats { LastHitLevel = level, HitCount = 1 },
            (_, existing) => { existing.LastHitLevel = level; existing.HitCount++; return existing; });
    }

    /// <summary>
    /// Creates a record when none exists. This method sets no CreationTime on it, so the record
    /// alone cannot validate an L1 entry.
    /// </summary>
    private void RecordCacheMiss(string cacheKey)
    {
        _accessStats.AddOrUpdate(cacheKey,
            new CacheAccessStats { MissCount = 1 },
            (_, existing) => { existing.MissCount++; return existing; });
    }

    /// <summary>
    /// Hits and misses come from the stats records. L1 hits are the sum of HitCount over records
    /// last hit at L1, and misses are the total AccessCount minus that, floored at zero. For
    /// example, AccessCounts of 3, 4 and 5 with L1 HitCounts of 2 and 1 give 3 hits and 9 misses.
    /// Size and item count come from MemoryCache internals when the cast succeeds; otherwise they
    /// stay zero.
    /// </summary>
    private CacheLevel1Statistics GetL1Statistics()
    {
        var totalHits = _accessStats.Values.Sum(s => s.AccessCount);
        var l1Hits = _accessStats.Values.Where(s => s.LastHitLevel == CacheLevel.L1).Sum(s => s.HitCount);
        var totalMisses = totalHits; // Приблизительная оценка

        var l1Size = 0L;
        var l1ItemCount = 0;
        
        // Получаем реальную статистику MemoryCache через рефлексию
        if (_memoryCache is MemoryCache memoryCache)
        {
            // Reads the private _store field, its Count property and its _size field by
            // reflection. If a member is not found, that figure stays zero with no error; only an
            // exception switches to the fallback below.
            try
            {
                // Используем рефлексию для доступа к внутреннему состоянию MemoryCache
                var coherentState = typeof(MemoryCache)
                    .GetField("_store", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?
                    .GetValue(memoryCache);
                    
                if (coherentState != null)
                {
                    // Получаем количество элементов
                    var countProperty = coherentState.GetType().GetProperty("Count");
                    if (countProperty != null)
                    {
                        l1ItemCount = (int)(countProperty.GetValue(coherentState) ?? 0);
                    }
                    
                    // Получаем общий размер (если доступно)
                    var sizeProperty = coherentState.GetType().GetField("_size", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (sizeProperty != null)
                    {
                        var sizeValue = sizeProperty.GetValue(coherentState);
                        if (sizeValue is long size)
                        {
                            l1Size = size;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось получить точную статистику L1 кэша через рефлексию");
                
                // Fallback: примерная оценка на основе статистики доступа
                foreach (var key in _accessStats.Where(kvp => kvp.Value.LastHitLevel == CacheLevel.L1).Select(kvp => kvp.Key))
                {
                    // The fallback counts only keys last hit at L1 that are still in memory and
                    // hold byte arrays, so metadata and directory listings are left out of the
                    // estimate.
                    if (_memoryCache.TryGetValue(key, out var value))
                    {
                        if (value is byte[] content)
                        {
                            l1Size += content.Length;
                            l1ItemCount++;
                        }
                    }
                }
            }
        }

        return new CacheLevel1Statistics
        {
            Hits = l1Hits,
            Misses = Math.Max(0, totalMisses - l1Hits),
            SizeBytes = l1Size,
            ItemCount = l1ItemCount
        };
    }

    /// <summary>
    /// For example, L1 with 30 hits and 10 misses, L2 with 20 and 40, and L3 with 0 and 0 gives 50
    /// hits out of 100 requests, a ratio of 0.5. With no requests the result is 0 rather than a
    /// division by zero.
    /// </summary>
    private static double CalculateOverallHitRatio(CacheLevel1Statistics l1, CacheLevel2Statistics l2, CacheLevel3Statistics l3)
    {
        var totalHits = l1.Hits + l2.Hits + l3.Hits;
        var totalRequests = totalHits + l1.Misses + l2.Misses + l3.Misses;
        return totalRequests > 0 ? (double)totalHits / totalRequests : 0.0;
    }

    /// <summary>
    /// Critical maps to NeverRemove, which exempts the entry from memory-pressure compaction but
    /// not from its absolute expiration. Unknown values fall back to Normal.
    /// </summary>
    private static CacheItemPriority ConvertToCacheItemPriority(CachePriority priority)
    {
        return priority switch
        {
            CachePriority.Low => CacheItemPriority.Low,
            CachePriority.Normal => CacheItemPriority.Normal,
            CachePriority.High => CacheItemPriority.High,
            CachePriority.Critical => CacheItemPriority.NeverRemove,
            _ => CacheItemPriority.Normal
        };
    }
    /// <summary>
    /// Does nothing when the injected cache is not the concrete MemoryCache.
    /// </summary>
    private void ClearL1()
    {
        if (_memoryCache is MemoryCache memoryCache)
        {
            memoryCache.Clear();
        }
    }

    /// <summary>
    /// Timer callback that removes stats records not accessed within L2ExpirationHours (default
    /// 12). The cached contents in L1, L2 and L3 are not touched. A removed record for a file still
    /// in L1 makes the next validated lookup discard that copy.
    /// </summary>
    private void PerformCacheCleanup(object? state)
    {
        try
        {
            _logger.LogDebug("Начинается периодическая очистка кэша");

            // Очищаем старые записи статистики
            var cutoffTime = DateTime.UtcNow.AddHours(-_cacheConfig.L2ExpirationHours);
            var keysToRemove = _accessStats.Where(kvp => kvp.Value.LastAccessed < cutoffTime)
                                          .Select(kvp => kvp.Key)
                                          .ToList();

            foreach (var key in keysToRemove)
            {
                _accessStats.TryRemove(key, out _);
            }

            _logger.LogDebug("Периодическая очистка кэша завершена, удалено {Count} записей статистики", keysToRemove.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при периодической очистке кэша");
        }
    }
    #endregion

    #region Metadata Caching Methods

    /// <summary>
    /// Получает метаданные из многоуровневого кэша с валидацией
    /// </summary>
    public async Task<VirtualFileInfo?> GetMetadataAsync(string virtualPath, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        // The access is recorded before the L1 check, so a stats record exists when L1 is
        // validated. An L1 copy counts as valid only if that record's CreationTime, set by the
        // last store or promotion, is not older than serverLastModified. Unlike the file path, a
        // stale L2 entry is only logged and not removed. An L3 hit is copied to L2 and L1 with the
        // server time.
        var cacheKey = GenerateCacheKeyForMetadata(virtualPath);
        
        _logger.LogDebug("Поиск метаданных {VirtualPath} в многоуровневом кэше", virtualPath);
        
        try
        {
            // Обновляем статистику доступа
            RecordAccess(cacheKey);
            
            // L1 уровень - память
            if (_memoryCache.TryGetValue(cacheKey, out VirtualFileInfo? l1Content))
            {
                // Проверяем актуальность по времени сервера
                if (_accessStats.TryGetValue(cacheKey, out var l1CachedStats) && l1CachedStats.CreationTime >= serverLastModified)
                {
                    _logger.LogDebug("Метаданные {VirtualPath} найдены в L1 (память) и актуальны", virtualPath);
                    RecordCacheHit(cacheKey, CacheLevel.L1);
                    return l1Content;
                }
                else
                {
                    _logger.LogDebug("Метаданные {VirtualPath} найдены в L1 (память), но устарели - инвалидируем", virtualPath);
                    _memoryCache.Remove(cacheKey);
                }
            }

            // L2 уровень - локальный файловый кэш с валидацией
            if (_localFileCache.IsMetadataCacheValid(cacheKey, serverLastModified))
            {
                // A null read after a positive validity check falls through to L3.
                var localMetadata = await _localFileCache.GetMetadataAsync(cacheKey, cancellationToken);
                if (localMetadata != null)
                {
                    _logger.LogDebug("Метаданные {VirtualPath} найдены в L2 (актуальные)", virtualPath);
                    RecordCacheHit(cacheKey, CacheLevel.L2);
                    
                    // Пробуем поднять в L1
                    await PromoteMetadataToL1Async(cacheKey, localMetadata, serverLastModified);
                    
                    return localMetadata;
                }
            }
            else
            {
                _logger.LogDebug("Метаданные {VirtualPath} в L2 кэше устарели", virtualPath);
            }

            // L3 уровень - сетевой кэш (только в локальной сети)
            var useL3 = _cacheConfig.L3NetworkCacheEnabled && await IsLocalNetworkAsync();
            if (useL3)
            {
                var l3Metadata = await _networkCache.GetMetadataAsync(cacheKey, cancellationToken);
                if (l3Metadata != null)
                {
                    _logger.LogDebug("Метаданные {VirtualPath} найдены в L3 (сетевой кэш)", virtualPath);
                    RecordCacheHit(cacheKey, CacheLevel.L3);
                    
                    // Сохраняем в L2 для быстрого доступа
                    await PromoteMetadataToL2Async(cacheKey, l3Metadata, serverLastModified, cancellationToken);
                    
                    // Пробуем поднять в L1
                    await PromoteMetadataToL1Async(cacheKey, l3Metadata, serverLastModified);
                    
                    return l3Metadata;
                }
            }

            _logger.LogDebug("Метаданные {VirtualPath} не найдены в кэше", virtualPath);
            RecordCacheMiss(cacheKey);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при поиске метаданных {VirtualPath} в кэше", virtualPath);
            return null;
        }
    }

    /// <summary>
    /// Сохраняет метаданные в многоуровневый кэш
    /// </summary>
    public async Task SetMetadataAsync(string virtualPath, VirtualFileInfo metadata, DateTime serverLastModified, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default)
    {
        // Stores in L1, then L2, then stamps the stats again. StoreMetadataInL1Async already
        // stamps them, so each save raises AccessCount by two. There is no size or memory check as
        // there is for files, so every metadata entry goes to L1.
        var cacheKey = GenerateCacheKeyForMetadata(virtualPath);

        _logger.LogDebug("Сохранение метаданных {VirtualPath} в кэш, приоритет: {Priority}",
            virtualPath, priority);

        try
        {
            await StoreMetadataInL1Async(cacheKey, metadata, priority, serverLastModified);
            await StoreMetadataInL2Async(cacheKey, metadata, priority, serverLastModified, cancellationToken);
            UpdateAccessStatsWithTime(cacheKey, serverLastModified);

            _logger.LogDebug("Метаданные {VirtualPath} сохранены в кэш", virtualPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении метаданных {VirtualPath} в кэш", virtualPath);
        }
    }

    /// <summary>
    /// Инвалидирует кэш метаданных для указанного пути
    /// </summary>
    public async Task InvalidateMetadataAsync(string virtualPath, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Инвалидация метаданных для {VirtualPath}", virtualPath);
        
        try
        {
            // Removing the L1 entry fires its eviction callback, which only adjusts the size
            // counter, so the stats record has to be removed explicitly. Only the exact path key
            // is cleared; nested paths need InvalidateFolderPathPrefixesAsync.
            var cacheKey = GenerateCacheKeyForMetadata(virtualPath);
            
            // Удаляем из L1
            _memoryCache.Remove(cacheKey);
            
            // Удаляем из L2
            await _localFileCache.RemoveAsync(cacheKey, cancellationToken);
            
            // Удаляем из статистики
            _accessStats.TryRemove(cacheKey, out _);
            
            _logger.LogDebug("Инвалидация метаданных для {VirtualPath} завершена", virtualPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при инвалидации метаданных {VirtualPath}", virtualPath);
        }
    }

    #region Private Metadata Methods

    /// <summary>
    /// Сохраняет метаданные в L1 кэш (память)
    /// </summary>
    private async Task StoreMetadataInL1Async(string cacheKey, VirtualFileInfo metadata, CachePriority priority, DateTime serverLastModified)
    {
        // Every metadata entry counts as 1024 bytes, both as the MemoryCache Size and in
        // _currentCacheSizeBytes, and the callback subtracts the same constant. Unlike file
        // entries, evicting it does not remove the stats record.
        var options = new MemoryCacheEntryOptions
        {
            Size = 1024, // Примерный размер для метаданных
            Priority = ConvertToCacheItemPriority(priority),
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(_cacheConfig.L1ExpirationMinutes)
        };

        // Фиксированный размер метаданных 1024, не нужно захватывать metadata
        options.RegisterPostEvictionCallback((key, value, reason, state) =>
        {
            Interlocked.Add(ref _currentCacheSizeBytes, -1024L);
        });

        // Setting a key that already holds metadata fires the old entry's callback, so the counter
        // nets out to one 1024-byte charge per key.
        _memoryCache.Set(cacheKey, metadata, options);
        Interlocked.Add(ref _currentCacheSizeBytes, 1024L);
        
        // Обновляем статистику с временем сервера
        UpdateAccessStatsWithTime(cacheKey, serverLastModified);
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Сохраняет метаданные в L2 кэш (локальный файловый кэш)
    /// </summary>
    private async Task StoreMetadataInL2Async(string cacheKey, VirtualFileInfo metadata, CachePriority priority, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        // Metadata uses the same L2ExpirationHours lifetime as file content.
        var expiration = TimeSpan.FromHours(_cacheConfig.L2ExpirationHours);
        
        // Сохраняем метаданные в L2 кэш
        await _localFileCache.SetMetadataAsync(cacheKey, metadata, expiration, cancellationToken);
        
        _logger.LogDebug("Метаданные сохранены в L2 кэш с TTL {TTL} часов", _cacheConfig.L2ExpirationHours);
    }

    /// <summary>
    /// Поднимает метаданные в L1 кэш (память)
    /// </summary>
    private async Task PromoteMetadataToL1Async(string cacheKey, VirtualFileInfo metadata, DateTime serverLastModified)
    {
        await StoreMetadataInL1Async(cacheKey, metadata, CachePriority.Normal, serverLastModified);
    }

    /// <summary>
    /// Поднимает метаданные в L2 кэш (локальный файловый кэш)
    /// </summary>
    private async Task PromoteMetadataToL2Async(string cacheKey, VirtualFileInfo metadata, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        await StoreMetadataInL2Async(cacheKey, metadata, CachePriority.Normal, serverLastModified, cancellationToken);
    }

    #endregion

    #endregion

    #region Directory Contents Caching Methods

    /// <summary>
    /// Получает содержимое директории из многоуровневого кэша с валидацией
    /// </summary>
    public async Task<IEnumerable<VirtualFileInfo>?> GetDirectoryContentsAsync(string virtualPath, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        // Follows the same tiered flow as metadata, with one difference: L2 and L3 results must
        // contain at least one item, so an empty listing there counts as a miss, while an empty
        // list held in L1 is returned as a hit. The L1 read works because the stored
        // List<VirtualFileInfo> is an IEnumerable<VirtualFileInfo>; TryGetValue returns false for
        // a value of another type.
        var cacheKey = GenerateCacheKeyForDirectoryContents(virtualPath);
        
        _logger.LogDebug("🔍 Поиск содержимого директории {VirtualPath} в многоуровневом кэше", virtualPath);
        
        try
        {
            // Обновляем статистику доступа
            RecordAccess(cacheKey);
            
            // L1 уровень - память
            if (_memoryCache.TryGetValue(cacheKey, out IEnumerable<VirtualFileInfo>? l1Content))
            {
                // Проверяем актуальность по времени сервера
                if (_accessStats.TryGetValue(cacheKey, out var l1CachedStats) && l1CachedStats.CreationTime >= serverLastModified)
                {
                    _logger.LogDebug("✅ Содержимое директории {VirtualPath} найдено в L1 (память) и актуально, элементов: {Count}", virtualPath, l1Content!.Count());
                    RecordCacheHit(cacheKey, CacheLevel.L1);
                    return l1Content;
                }
                else
                {
                    _logger.LogDebug("⚠️ Содержимое директории {VirtualPath} найдено в L1 (память), но устарело - инвалидируем", virtualPath);
                    _memoryCache.Remove(cacheKey);
                }
            }

            // L2 уровень - локальный файловый кэш с валидацией
            if (_localFileCache.IsDirectoryContentsCacheValid(cacheKey, serverLastModified))
            {
                var localContents = await _localFileCache.GetDirectoryContentsAsync(cacheKey, cancellationToken);
                if (localContents != null && localContents.Any())
                {
                    _logger.LogDebug("✅ Содержимое директории {VirtualPath} найдено в L2 (актуальное), элементов: {Count}", virtualPath, localContents.Count());
                    RecordCacheHit(cacheKey, CacheLevel.L2);
                    
                    // Пробуем поднять в L1
                    await PromoteDirectoryContentsToL1Async(cacheKey, localContents, serverLastModified);
                    
                    return localContents;
                }
            }
            else
            {
                _logger.LogDebug("⚠️ Содержимое директории {VirtualPath} в L2 кэше устарело", virtualPath);
            }

            // L3 уровень - сетевой кэш (только в локальной сети)
            var useL3 = _cacheConfig.L3NetworkCacheEnabled && await IsLocalNetworkAsync();
            if (useL3)
            {
                var l3Contents = await _networkCache.GetDirectoryContentsAsync(cacheKey, cancellationToken);
                if (l3Contents != null && l3Contents.Any())
                {
                    _logger.LogDebug("✅ Содержимое директории {VirtualPath} найдено в L3 (сетевой кэш), элементов: {Count}", virtualPath, l3Contents.Count());
                    RecordCacheHit(cacheKey, CacheLevel.L3);
                    
                    // Сохраняем в L2 для быстрого доступа
                    await PromoteDirectoryContentsToL2Async(cacheKey, l3Contents, serverLastModified, cancellationToken);
                    
                    // Пробуем поднять в L1
                    await PromoteDirectoryContentsToL1Async(cacheKey, l3Contents, serverLastModified);
                    
                    return l3Contents;
                }
            }

            _logger.LogDebug("❌ Содержимое директории {VirtualPath} не найдено в кэше", virtualPath);
            RecordCacheMiss(cacheKey);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при поиске содержимого директории {VirtualPath} в кэше", virtualPath);
            return null;
        }
    }

    /// <summary>
    /// Сохраняет содержимое директории в многоуровневый кэш
    /// </summary>
    public async Task SetDirectoryContentsAsync(string virtualPath, IEnumerable<VirtualFileInfo> contents, DateTime serverLastModified, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default)
    {
        // The caller's sequence is enumerated for the log count, again when copied into a list for
        // L1, and passed unchanged to L2, so a lazily built sequence is evaluated more than once.
        var cacheKey = GenerateCacheKeyForDirectoryContents(virtualPath);
        
        _logger.LogDebug("💾 Сохранение содержимого директории {VirtualPath} в кэш, элементов: {Count}, приоритет: {Priority}", 
            virtualPath, contents.Count(), priority);

        try
        {
            // Сохраняем в L1 (память)
            await StoreDirectoryContentsInL1Async(cacheKey, contents, priority, serverLastModified);

            // Сохраняем в L2 (локальный файловый кэш)
            await StoreDirectoryContentsInL2Async(cacheKey, contents, priority, serverLastModified, cancellationToken);

            // Обновляем статистику
            UpdateAccessStatsWithTime(cacheKey, serverLastModified);
            
            _logger.LogDebug("✅ Содержимое директории {VirtualPath} сохранено в кэш (L1/L2)", virtualPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при сохранении содержимого директории {VirtualPath} в кэш", virtualPath);
        }
    }

    /// <summary>
    /// Инвалидирует кэш содержимого директории для указанного пути
    /// </summary>
    public async Task InvalidateDirectoryContentsAsync(string virtualPath, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("🗑️ Инвалидация содержимого директории для {VirtualPath}", virtualPath);
        
        try
        {
            // As with metadata, only the exact key is cleared. The stats record is removed
            // explicitly because directory-listing eviction callbacks only adjust the size
            // counter.
            var cacheKey = GenerateCacheKeyForDirectoryContents(virtualPath);
            
            // Удаляем из L1
            _memoryCache.Remove(cacheKey);
            
            // Удаляем из L2
            await _localFileCache.RemoveAsync(cacheKey, cancellationToken);
            
            // Удаляем из статистики
            _accessStats.TryRemove(cacheKey, out _);
            
            _logger.LogDebug("✅ Инвалидация содержимого директории для {VirtualPath} завершена", virtualPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при инвалидации содержимого директории {VirtualPath}", virtualPath);
        }
    }

    /// <summary>
    /// Удаляет из L1 и L2 записи metadata/dircontents для указанных папок и их вложенных путей.
    /// Ключи: metadata:path:archive/new, metadata:path:archive/new/sub и т.д.
    /// </summary>
    public async Task InvalidateFolderPathPrefixesAsync(params string[] folderPaths)
    {
        // For example, "\Archive\New\" normalizes to "archive/new", giving exact keys
        // "metadata:path:archive/new" and "dircontents:path:archive/new" plus prefixes ending in
        // "archive/new/". So "archive/new/sub" is cleared while "archive/new2" is not. L1 removal
        // finds only keys that have a stats record, because the candidates come from _accessStats.
        try
        {
            var exactKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nestedPrefixKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A null array is treated as empty. exactKeys then stays empty, so the method returns
            // before the log line reads folderPaths.Length.
            foreach (var path in folderPaths ?? Array.Empty<string>())
            {
                var cacheKey = NormalizeVirtualPathForCacheKey(path);
                if (string.IsNullOrEmpty(cacheKey))
                {
                    _logger.LogWarning("InvalidateFolderPathPrefixesAsync: пропуск пустого или корневого пути '{Path}' — иначе снесём весь metadata/dircontents кэш", path);
                    continue;
                }

                exactKeys.Add("metadata:path:" + cacheKey);
                exactKeys.Add("dircontents:path:" + cacheKey);

                // Совпадение по префиксу начинается с "{base}/", чтобы не задеть более длинные имена путей (например, zzz против zzz2).
                nestedPrefixKeys.Add("metadata:path:" + cacheKey + "/");
                nestedPrefixKeys.Add("dircontents:path:" + cacheKey + "/");
            }

            if (exactKeys.Count == 0)
                return;

            _logger.LogDebug(
                "InvalidateFolderPathPrefixesAsync: L1+L2 prefix metadata и dircontents, путей={PathCount}, exact={ExactCount}",
                folderPaths.Length,
                exactKeys.Count);

            var l1KeysToRemove = new List<string>();
            foreach (var key in _accessStats.Keys)
            {
                if (exactKeys.Contains(key))
                {
                    l1KeysToRemove.Add(key);
                    continue;
                }

                // Ключи metadata:path:* и dircontents:path:* отдельны (не префиксы друг друга), перекрёстного совпадения не будет.
                foreach (var p in nestedPrefixKeys)
                {
                    if (key.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    {
                        l1KeysToRemove.Add(key);
                        break;
                    }
                }
            }

            foreach (var key in l1KeysToRemove)
            {
                _memoryCache.Remove(key);
                _accessStats.TryRemove(key, out _);
            }

            // L2 receives the same exact and prefix sets and matches them against its own keys, so
            // L2 entries with no stats record are still removed.
            await _localFileCache.RemoveMatchingKeysAsync(exactKeys, nestedPrefixKeys);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при prefix-инвалидации папок (metadata+dircontents)");
        }
    }

    /// <summary>
    /// Нормализует виртуальный путь для ключа кэша.
    /// Все варианты пути к одной папке должны давать одинаковый ключ.
    /// </summary>
    private static string NormalizeVirtualPathForCacheKey(string? virtualPath)
    {
        // For example, " /Docs\Sub/ " becomes "docs/sub". Null, empty, whitespace and "/" all
        // become "", so the root folder's keys are "metadata:path:" and "dircontents:path:". All
        // leading and trailing slashes are stripped, but doubled inner slashes stay, so "a//b" and
        // "a/b" give different keys.
        if (string.IsNullOrWhiteSpace(virtualPath))
            return string.Empty;
        return virtualPath.Trim().Replace('\\', '/').TrimStart('/').TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Metadata and directory-listing keys share one normalization, so a path maps the same way in
    /// both, and their different prefixes keep the two families apart.
    /// </summary>
    private static string GenerateCacheKeyForMetadata(string virtualPath)
    {
        var normalizedPath = NormalizeVirtualPathForCacheKey(virtualPath);
        return "metadata:path:" + normalizedPath;
    }

    private static string GenerateCacheKeyForDirectoryContents(string virtualPath)
    {
        var normalizedPath = NormalizeVirtualPathForCacheKey(virtualPath);
        return "dircontents:path:" + normalizedPath;
    }

    #region Private Directory Contents Methods

    /// <summary>
    /// Сохраняет содержимое директории в L1 кэш (память)
    /// </summary>
    private async Task StoreDirectoryContentsInL1Async(string cacheKey, IEnumerable<VirtualFileInfo> contents, CachePriority priority, DateTime serverLastModified)
    {
        // The sequence is copied into a list so the cached value is fixed and can be enumerated
        // repeatedly. Size is estimated as 1024 per item plus 512: 10 items give 10752, and an
        // empty listing gives 512.
        var listContents = contents.ToList();
        var size = listContents.Count * 1024 + 512; // Примерный расчет размера
        
        var options = new MemoryCacheEntryOptions
        {
            Size = size,
            Priority = ConvertToCacheItemPriority(priority),
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(_cacheConfig.L1ExpirationMinutes)
        };

        // Не захватываем listContents в callback - используем размер напрямую
        var capturedSize = size;
        options.RegisterPostEvictionCallback((key, value, reason, state) =>
        {
            // Subtracts the same estimate on any eviction, including replacement by a newer
            // listing; the stats are not touched here.
            Interlocked.Add(ref _currentCacheSizeBytes, -(long)capturedSize);
        });

        _memoryCache.Set(cacheKey, listContents, options);
        Interlocked.Add(ref _currentCacheSizeBytes, size);
        
        // Обновляем статистику с временем сервера
        UpdateAccessStatsWithTime(cacheKey, serverLastModified);
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Сохраняет содержимое директории в L2 кэш (локальный файловый кэш)
    /// </summary>
    private async Task StoreDirectoryContentsInL2Async(string cacheKey, IEnumerable<VirtualFileInfo> contents, CachePriority priority, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        // Directory listings use the same L2ExpirationHours lifetime as files and metadata.
        var expiration = TimeSpan.FromHours(_cacheConfig.L2ExpirationHours);
        
        // Сохраняем содержимое директории в L2 кэш
        await _localFileCache.SetDirectoryContentsAsync(cacheKey, contents, expiration, cancellationToken);
        
        _logger.LogDebug("💾 Содержимое директории сохранено в L2 кэш с TTL {TTL} часов", _cacheConfig.L2ExpirationHours);
    }

    /// <summary>
    /// Поднимает содержимое директории в L1 кэш (память)
    /// </summary>
    private async Task PromoteDirectoryContentsToL1Async(string cacheKey, IEnumerable<VirtualFileInfo> contents, DateTime serverLastModified)
    {
        await StoreDirectoryContentsInL1Async(cacheKey, contents, CachePriority.Normal, serverLastModified);
    }

    /// <summary>
    /// Поднимает содержимое директории в L2 кэш (локальный файловый кэш)
    /// </summary>
    private async Task PromoteDirectoryContentsToL2Async(string cacheKey, IEnumerable<VirtualFileInfo> contents, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        await StoreDirectoryContentsInL2Async(cacheKey, contents, CachePriority.Normal, serverLastModified, cancellationToken);
    }

    #endregion

    #endregion

    #region IDisposable

    /// <summary>
    /// Disposes both timers so no further cleanup or monitoring callbacks are scheduled. The
    /// injected caches are not disposed here, and the flag makes repeated calls harmless.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _cleanupTimer?.Dispose();
            _memoryMonitorTimer?.Dispose();
            _disposed = true;
        }
    }

    #endregion
}
