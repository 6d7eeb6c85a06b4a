/*
 * Keeps byte arrays, file metadata and directory listings as files on local disk, each found by a
 * SHA-256 hash of its string key and tracked in an in-memory index that is saved to a JSON file.
 * Reads, writes, removals and rekeys by key each wait on that key's own SemaphoreSlim, and changes
 * to the index set a dirty flag. Before a write, the least recently used entries are evicted until
 * the new size fits the byte limit; the data then goes to a temporary file that is moved into
 * place. The constructor reloads the saved index and deletes missing, expired and unindexed files.
 * Two timers then purge expired entries and save the index when it is dirty, and Dispose saves it
 * once more.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Память 2-го уровня кэша - дисковое кэширование файлов
/// Fallback на диск при отсутствии данных в памяти
/// </summary>
public class LocalFileCache : ILocalFileCache, IDisposable
{
    private readonly ILogger<LocalFileCache> _logger;
    // Per-key семафоры - блокируют только конкретный ключ, не весь кэш
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _keyLocks = new();

    /// <summary>
    /// Each key gets one semaphore with a count of 1, so at most one locked operation per key runs
    /// at a time, while different keys proceed in parallel. GetOrAdd may build a spare instance
    /// under a race, but only the stored one is returned to every caller. RemoveFileFromCacheAsync
    /// drops the entry, so the next call for that key creates a fresh semaphore.
    /// </summary>
    private SemaphoreSlim GetKeyLock(string key) => _keyLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
    /// <summary>
    /// Root under which the two levels of hash-named subfolders and the index file are created.
    /// </summary>
    private readonly string _cacheDirectory;
    private readonly string _indexFilePath;
    /// <summary>
    /// Compared against the sum of SizeBytes recorded in the index, not against what is actually on
    /// disk.
    /// </summary>
    private readonly long _maxCacheSizeBytes;
    /// <summary>
    /// Maps each key to its size, timestamps, access count and file path; lookups, eviction order
    /// and size accounting all read from here, and it is what gets serialized to the index file.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheFileInfo> _fileIndex = new();
    /// <summary>
    /// Fires PerformCleanup on a thread-pool thread; created in the constructor and disposed in
    /// Dispose.
    /// </summary>
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Fires SaveIndexIfModified; together with _indexModified it batches index writes instead of
    /// saving on every change.
    /// </summary>
    private readonly Timer _indexSaveTimer;
    private bool _disposed;
    /// <summary>
    /// Dirty flag set by every method that adds, removes or rekeys an entry and cleared only after
    /// a successful save.
    /// </summary>
    private bool _indexModified;

    /// <summary>
    /// The steps run in a fixed order: the directory must exist before the disk check and the index
    /// load can use it, and the timers start only after the index is loaded. An exception from
    /// EnsureCacheDirectoryExists is rethrown, so construction fails if the directory cannot be
    /// created.
    /// </summary>
    public LocalFileCache(ILogger<LocalFileCache> logger, string cacheDirectory = null, int maxCacheSizeMB = 4096)
    {
        _logger = logger;
        // The 1024L operand makes the product a long, so the default of 4096 gives 4,294,967,296
        // bytes rather than overflowing int arithmetic.
        _maxCacheSizeBytes = maxCacheSizeMB * 1024L * 1024L; // Конвертируем MB в байты
        
        // Определяем директорию кэша
        _cacheDirectory = cacheDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameLor", "VFS", "Cache");
            
        // The index lives inside the cache directory itself; its .json extension keeps it out of
        // the orphan sweep, which only looks at *.cache files.
        _indexFilePath = Path.Combine(_cacheDirectory, "cache.index.json");

        // Создаем директорию кэша если не существует
        EnsureCacheDirectoryExists();
        
        // Проверяем, что кэш не на сетевом диске
        CheckDiskType();

        // Загружаем существующий индекс
        LoadFileIndex();

        // Запускаем периодическую очистку каждые 10 минут
        _cleanupTimer = new Timer(PerformCleanup, null,
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));

        // Индекс сохраняется не на каждый SetAsync, а раз в 2 минуты — если были изменения
        _indexSaveTimer = new Timer(SaveIndexIfModified, null,
            TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));

        _logger.LogInformation("LocalFileCache инициализирован. Директория: {CacheDirectory}, Лимит: {MaxSize}MB",
            _cacheDirectory, maxCacheSizeMB);
    }

    /// <summary>
    /// Returns the stored bytes, or null on a miss, on an expired or missing file, and on any
    /// exception, cancellation included, since the outer catch turns every failure into null.
    /// </summary>
    public async Task<byte[]> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            var keyLock = GetKeyLock(key);
            // If the token is cancelled while waiting, WaitAsync throws before the inner try, so
            // Release is not called for a wait that never succeeded.
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                if (!_fileIndex.TryGetValue(key, out var fileInfo))
                {
                    _logger.LogDebug("Файл с ключом {Key} не найден в индексе L2 кэша", key);
                    return null;
                }

                // The path is recomputed from the key, not taken from fileInfo.FilePath, so the
                // two are expected to agree.
                var filePath = GetFilePath(key);
                if (!File.Exists(filePath))
                {
                    // A missing file drops only the index entry; there is nothing on disk left to
                    // delete.
                    _logger.LogWarning("Файл {FilePath} отсутствует в кэше, удаляем из индекса", filePath);
                    _fileIndex.TryRemove(key, out _);
                    return null;
                }

                // The existence check comes first, so an expired entry whose file is already gone
                // is removed here as a missing file rather than as an expired one.
                if (fileInfo.ExpirationTime < DateTime.UtcNow)
                {
                    _logger.LogDebug("Файл {Key} истек, удаляем из кэша", key);
                    await RemoveFileFromCacheAsync(key, filePath);
                    return null;
                }

                var content = await File.ReadAllBytesAsync(filePath, cancellationToken);

                // These fields feed the LRU order in EnsureCacheSpaceAsync. They do not set
                // _indexModified, so they reach the index file only when some other change
                // triggers a save.
                fileInfo.LastAccessTime = DateTime.UtcNow;
                fileInfo.AccessCount++;

                _logger.LogDebug("Файл {Key} найден в L2 кэше, размер: {Size} байт", key, content.Length);
                return content;
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении файла {Key} из L2 кэша", key);
            return null;
        }
    }

    /// <summary>
    /// Stores content under key for the given lifetime, replacing any existing entry. Failures are
    /// logged and swallowed; a null content throws at content.Length inside the try, so nothing is
    /// written.
    /// </summary>
    public async Task SetAsync(string key, byte[] content, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        try
        {
            var keyLock = GetKeyLock(key);
            // The lock is held while space is freed, which is why eviction in
            // EnsureCacheSpaceAsync never removes this key's own entry.
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                // Проверяем место в кэше
                await EnsureCacheSpaceAsync(content.Length, cancellationToken);

                // The per-key lock also keeps two writers of the same key from sharing the same
                // .tmp path at once.
                var filePath = GetFilePath(key);
                var directory = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Атомарная запись через временный файл + File.Move (переименование атомарно на одном диске).
                var tempFilePath = filePath + ".tmp";
                // The temp file is named filePath plus .tmp, so it is not matched by the *.cache
                // orphan sweep pattern.
                await File.WriteAllBytesAsync(tempFilePath, content, cancellationToken);
                File.Move(tempFilePath, filePath, overwrite: true);

                // The new entry starts with AccessCount 1, so a fresh write already counts once
                // toward the Hits total in GetStatisticsAsync.
                var fileInfo = new CacheFileInfo
                {
                    Key = key,
                    FilePath = filePath,
                    SizeBytes = content.Length,
                    CreationTime = DateTime.UtcNow,
                    LastAccessTime = DateTime.UtcNow,
                    ExpirationTime = DateTime.UtcNow.Add(expiration),
                    AccessCount = 1
                };

                // The update delegate ignores the old entry, so a rewrite resets CreationTime,
                // which IsFileCacheValid and InvalidateFileAsync compare against server times.
                _fileIndex.AddOrUpdate(key, fileInfo, (_, _) => fileInfo);
                _indexModified = true;

                _logger.LogDebug("Файл {Key} сохранен в L2 кэш, размер: {Size} байт, истекает: {Expiration}",
                    key, content.Length, fileInfo.ExpirationTime);
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении файла {Key} в L2 кэш", key);
        }
    }

    /// <summary>
    /// Answers from the index and a File.Exists check without taking the key lock, so the result
    /// can change at once if a locked operation on the same key runs concurrently.
    /// </summary>
    public bool ContainsFile(string key)
    {
        if (!_fileIndex.TryGetValue(key, out var fileInfo))
            return false;

        // Проверяем, что файл не просрочен
        if (fileInfo.ExpirationTime < DateTime.UtcNow)
        {
            // An expired entry is removed from the index only; the file is not deleted here.
            _fileIndex.TryRemove(key, out _);
            return false;
        }

        var filePath = GetFilePath(key);
        if (!File.Exists(filePath))
        {
            _fileIndex.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deletes the file and the index entry under the key's lock; a key that is not in the index
    /// still has its computed path checked and deleted if present.
    /// </summary>
    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            var keyLock = GetKeyLock(key);
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                var filePath = GetFilePath(key);
                await RemoveFileFromCacheAsync(key, filePath);
                _logger.LogDebug("Файл {Key} удален из L2 кэша", key);
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении файла {Key} из L2 кэша", key);
        }
    }

    /// <summary>
    /// Walks a snapshot of the keys and removes each one without taking its key lock, so entries
    /// added while the loop runs are kept.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Начинается полная очистка L2 кэша");

            // ToList copies the keys first, so removing entries inside the loop does not alter the
            // sequence being enumerated.
            var keys = _fileIndex.Keys.ToList();
            foreach (var key in keys)
            {
                var filePath = GetFilePath(key);
                await RemoveFileFromCacheAsync(key, filePath);
            }

            _logger.LogInformation("L2 кэш полностью очищен, удалено {Count} файлов", keys.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при очистке L2 кэша");
        }
    }

    /// <summary>
    /// Computes totals synchronously from the current index and wraps them in a completed task.
    /// </summary>
    public Task<CacheLevel2Statistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var totalSize = _fileIndex.Values.Sum(f => f.SizeBytes);
            // Hits is the sum of AccessCount, which starts at 1 on each write and grows by one on
            // each successful read; one write followed by two reads gives 3.
            var totalHits = _fileIndex.Values.Sum(f => f.AccessCount);
            
            var statistics = new CacheLevel2Statistics
            {
                ItemCount = _fileIndex.Count,
                SizeBytes = totalSize,
                Hits = totalHits,
                Misses = 0 // L2 кэш не отслеживает промахи отдельно
            };

            return Task.FromResult(statistics);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении статистики L2 кэша");
            return Task.FromResult(new CacheLevel2Statistics());
        }
    }

    /// <summary>
    /// Проверяет, что кэш не на сетевом диске
    /// </summary>
    private void CheckDiskType()
    {
        try
        {
            // A relative cache directory yields an empty root, so the method logs a warning and
            // returns without checking the drive.
            var rootPath = Path.GetPathRoot(_cacheDirectory);
            if (string.IsNullOrEmpty(rootPath))
            {
                _logger.LogWarning("Не удалось определить корень диска для кэша: {CacheDirectory}", _cacheDirectory);
                return;
            }

            // DriveInfo reads drive data when its properties are accessed, so errors surface in
            // the logging lines below and are caught as warnings.
            var driveInfo = new DriveInfo(rootPath);
            
            _logger.LogInformation("L2 кэш использует диск: {Drive}, тип: {DriveType}, доступно: {AvailableSpace}GB", 
                driveInfo.Name, driveInfo.DriveType, driveInfo.AvailableFreeSpace / (1024 * 1024 * 1024));

            // Предупреждение если мало места на диске
            var availableSpaceGB = driveInfo.AvailableFreeSpace / (1024 * 1024 * 1024);
            // The division is integer division, so 5.9 GB free reports as 5 and passes, while 4.99
            // GB reports as 4 and triggers the warning.
            if (availableSpaceGB < 5) // Меньше 5GB
            {
                _logger.LogWarning("Мало свободного места на диске: {AvailableSpace}GB", availableSpaceGB);
            }

            // Предупреждение о сетевых дисках
            if (driveInfo.DriveType == DriveType.Network)
            {
                _logger.LogWarning("L2 кэш использует сетевой диск. Это может снизить производительность.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось определить тип диска для L2 кэша");
        }
    }

    /// <summary>
    /// Создает структуру папок кэша, если не существует
    /// </summary>
    private void EnsureCacheDirectoryExists()
    {
        try
        {
            // CreateDirectory also creates any missing parent folders of the default path under
            // LocalApplicationData.
            if (!Directory.Exists(_cacheDirectory))
            {
                Directory.CreateDirectory(_cacheDirectory);
                _logger.LogDebug("Создана директория L2 кэша: {CacheDirectory}", _cacheDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось создать директорию кэша: {CacheDirectory}", _cacheDirectory);
            // Rethrowing makes the constructor fail, since a cache without its directory cannot
            // store anything.
            throw;
        }
    }

    /// <summary>
    /// Загружает индекс файлов из JSON
    /// </summary>
    private void LoadFileIndex()
    {
        // Rebuilds _fileIndex from the saved JSON, keeping only entries whose file still exists
        // and has not expired. A missing or null index returns early, so the orphan sweep then
        // does not run; any exception, including malformed JSON, leaves whatever was added so far
        // and logs an error.
        try
        {
            if (!File.Exists(_indexFilePath))
            {
                _logger.LogDebug("Файл индекса кэша не найден, начинаем с пустого кэша: {IndexPath}", _indexFilePath);
                return;
            }

            var jsonContent = File.ReadAllText(_indexFilePath);
            // Entries come back with their saved FilePath, and that path, not one recomputed from
            // the key, is what the existence checks below use.
            var fileIndex = JsonSerializer.Deserialize<Dictionary<string, CacheFileInfo>>(jsonContent);

            if (fileIndex == null)
            {
                _logger.LogWarning("Не удалось десериализовать индекс кэша, начинаем с пустого кэша");
                return;
            }

            var validFiles = 0;
            var expiredFiles = 0;
            var missingFiles = 0;

            // Фильтруем только существующие и актуальные файлы
            foreach (var kvp in fileIndex)
            {
                var key = kvp.Key;
                var fileInfo = kvp.Value;

                // Проверяем существование файла
                if (!File.Exists(fileInfo.FilePath))
                {
                    // Entries whose file is gone are simply not copied into _fileIndex; nothing
                    // needs deleting.
                    missingFiles++;
                    continue;
                }

                // Проверяем срок действия
                if (fileInfo.ExpirationTime < DateTime.UtcNow)
                {
                    // Expired entries are skipped and their files deleted right away; a failed
                    // delete leaves the file for the orphan sweep at the next start.
                    expiredFiles++;
                    // Удаляем просроченный файл
                    try { File.Delete(fileInfo.FilePath); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Не удалось удалить просроченный файл кэша: {FilePath}", fileInfo.FilePath); }
                    continue;
                }

                // Добавляем в индекс
                _fileIndex.TryAdd(key, fileInfo);
                validFiles++;
            }

            // After this log, CleanupOrphanedCacheFiles runs against the freshly filled index,
            // which is why it must come after the loop: called earlier, it would treat every cache
            // file as unindexed and delete it.
            _logger.LogInformation("Загружен индекс L2 кэша: {ValidFiles} файлов (пропущено просроченных: {ExpiredFiles}, отсутствующих: {MissingFiles})",
                validFiles, expiredFiles, missingFiles);

            // Удаляем orphaned файлы — те, что есть на диске, но не зарегистрированы в индексе.
            CleanupOrphanedCacheFiles();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при загрузке индекса L2 кэша, начинаем с пустого кэша");
        }
    }

    /// <summary>
    /// Удаляет orphaned файлы кэша — файлы на диске, которые не зарегистрированы в _fileIndex.
    /// Может возникнуть после аварийного завершения приложения (краш, отсутствие питания),
    /// когда файлы записаны, но индекс не был сохранен.
    /// </summary>
    private void CleanupOrphanedCacheFiles()
    {
        // Deletes every *.cache file under the cache directory whose full path is not the FilePath
        // of some indexed entry. Failures on single files are logged and skipped, and any wider
        // failure ends the sweep with a warning.
        try
        {
            if (!Directory.Exists(_cacheDirectory))
                return;

            // The comparison ignores case, so a saved path that differs from the enumerated path
            // only in letter case still counts as indexed.
            var indexedPaths = new HashSet<string>(
                _fileIndex.Values.Select(f => f.FilePath),
                StringComparer.OrdinalIgnoreCase);

            var deletedCount = 0;
            long deletedBytes = 0;

            // Непосредственно читаем все файлы с расширением .cache
            foreach (var file in Directory.EnumerateFiles(_cacheDirectory, "*.cache", SearchOption.AllDirectories))
            {
                // Enumerated paths start with _cacheDirectory as given, so they match the saved
                // paths only when both were built from the same directory string.
                if (!indexedPaths.Contains(file))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // The length is read before the delete, so if Delete throws, deletedBytes
                        // already includes that file while deletedCount does not.
                        deletedBytes += info.Length;
                        info.Delete();
                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Не удалось удалить orphaned файл: {File}", file);
                    }
                }
            }

            if (deletedCount > 0)
            {
                _logger.LogInformation("L2 cache: удалено {Count} orphaned файлов ({Size:N0} байт)",
                    deletedCount, deletedBytes);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при очистке orphaned файлов L2 кэша");
        }
    }

    /// <summary>
    /// Сохраняет индекс файлов в JSON (вызывается таймером раз в 2 минуты).
    /// Изменения копятся в памяти; на диск индекс пишется, только если были изменения.
    /// Это убирает тяжелую сериализацию словаря и рост сессии на каждый file change.
    /// </summary>
    private void SaveIndexIfModified(object? state = null)
    {
        // Writes the index to disk only when the dirty flag is set; called by the save timer and
        // once more from Dispose.
        if (!_indexModified)
            return;

        try
        {
            // ToDictionary takes a snapshot of the concurrent dictionary, so serialization works
            // on a stable copy even while other threads change entries.
            var jsonContent = JsonSerializer.Serialize(_fileIndex.ToDictionary(kvp => kvp.Key, kvp => kvp.Value), new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Атомарная запись: временный файл + перемещение
            var tempFilePath = _indexFilePath + ".tmp";
            File.WriteAllText(tempFilePath, jsonContent);
            // Overwriting through a move means a crash mid-save leaves either the old index or the
            // new one, never a half-written file.
            File.Move(tempFilePath, _indexFilePath, overwrite: true);

            // Cleared only after the move succeeds; if any step throws, the flag stays set and the
            // next timer tick tries again.
            _indexModified = false;
            _logger.LogDebug("Индекс L2 кэша сохранен: {IndexPath}", _indexFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении индекса L2 кэша");
        }
    }

    /// <summary>
    /// Генерирует путь к файлу в кэше по ключу с использованием хеша для распределения
    /// </summary>
    private string GetFilePath(string key)
    {
        // Maps a key to a fixed path: the same key always yields the same file, and keys differing
        // only in case yield different files.
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        // SHA-256 gives 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
        // characters.
        var keyHash = Convert.ToHexString(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key)));

        // Используем первые 4 символа хеша для создания 2-уровневой структуры папок
        var level1 = keyHash.Substring(0, 2);  // 256 папок
        // Two hex characters give 16 × 16 = 256 possible names per level, so files spread over up
        // to 65,536 folders.
        var level2 = keyHash.Substring(2, 2);  // 256 подпапок в каждой
        // The remaining 60 characters plus .cache form the file name.
        var fileName = keyHash.Substring(4) + ".cache";

        // For a hash starting 3F7A, the result is _cacheDirectory\3F\7A\ followed by the other 60
        // characters and .cache.
        return Path.Combine(_cacheDirectory, level1, level2, fileName);
    }

    /// <summary>
    /// Извлекает ключ из пути к файлу
    /// </summary>
    private string GetKeyFromFilePath(string filePath)
    {
        // Joining the two folder names and the file name without extension gives back the full
        // 64-character hash, not the original key, because GetFilePath stores only the hash. Any
        // exception yields an empty string.
        try
        {
            // Простая эвристика - извлекаем имя файла без расширения как ключ
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var parentDir1 = Path.GetFileName(Path.GetDirectoryName(filePath));
            var parentDir2 = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(filePath)));
            
            return $"{parentDir2}{parentDir1}{fileName}";
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Обеспечивает достаточно места в кэше для нового файла
    /// </summary>
    private async Task EnsureCacheSpaceAsync(long newFileSize, CancellationToken cancellationToken)
    {
        // Sums the sizes recorded in the index; if the new size fits within the limit nothing is
        // evicted. For example, with a 100 MB limit, 98 MB used and a 5 MB file, 103 exceeds 100,
        // so eviction begins.
        var currentSize = _fileIndex.Values.Sum(f => f.SizeBytes);
        var neededSpace = newFileSize;

        // Equality is allowed: exactly 100 MB of 100 MB passes.
        if (currentSize + neededSpace <= _maxCacheSizeBytes)
            return;

        _logger.LogDebug("Недостаточно места в L2 кэше. Текущий размер: {CurrentSize}MB, нужно: {NeededSpace}MB, лимит: {MaxSize}MB",
            currentSize / 1024 / 1024, neededSpace / 1024 / 1024, _maxCacheSizeBytes / 1024 / 1024);

        // Сортируем файлы по времени последнего доступа (LRU)
        var filesToRemove = _fileIndex.Values
            .OrderBy(f => f.LastAccessTime)
            .ThenBy(f => f.AccessCount)
            .ToList();

        // Candidates are ordered by oldest LastAccessTime, with ties broken by fewer accesses. In
        // the example, evicting a 2 MB file gives 98 − 2 + 5 = 101, still over, and evicting
        // another 1 MB gives 100, so the loop stops there.
        var freedSpace = 0L;
        foreach (var fileInfo in filesToRemove)
        {
            try
            {
                // If every candidate is skipped, the loop ends with nothing freed and the caller
                // writes the file anyway, since no exception is raised.
                var keyLock = GetKeyLock(fileInfo.Key);
                // A key whose lock is busy (including the caller's own key) is skipped.
                if (!await keyLock.WaitAsync(0, cancellationToken))
                    continue;
                try
                {
                    // freedSpace uses the size recorded in the index, not the size of the deleted
                    // file.
                    await RemoveFileFromCacheAsync(fileInfo.Key, fileInfo.FilePath);
                    freedSpace += fileInfo.SizeBytes;
                }
                finally
                {
                    keyLock.Release();
                }

                // The fit check runs after each removal, so the first entry whose lock is free is
                // always evicted once this loop starts.
                if (currentSize - freedSpace + neededSpace <= _maxCacheSizeBytes)
                    break;
            }
            catch (Exception ex)
            {
                // An exception while removing one entry is logged and the loop moves on to the
                // next candidate.
                _logger.LogWarning(ex, "Не удалось удалить файл при очистке кэша: {Key}", fileInfo.Key);
            }
        }

        _logger.LogDebug("Освобождено места в L2 кэше: {FreedSpace}MB", freedSpace / 1024 / 1024);
    }

    /// <summary>
    /// Удаляет файл из кэша
    /// </summary>
    private Task RemoveFileFromCacheAsync(string key, string filePath)
    {
        // Runs synchronously and returns a completed task. A failed delete is logged and stops the
        // remaining steps, so the index entry and the key's semaphore stay in place.
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // The index entry goes only after the file is gone, so an entry is never left pointing
            // at a deleted file by this method.
            _fileIndex.TryRemove(key, out _);

            // Очищаем семафор для удаленного ключа
            _keyLocks.TryRemove(key, out _);

            // Marks the index dirty even when the key was not in it, which leads to one extra save
            // at the next timer tick.
            _indexModified = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось удалить файл кэша: {FilePath}", filePath);
        }

        return Task.CompletedTask;
    }


    /// <summary>
    /// Периодическая очистка кэша
    /// </summary>
    private void PerformCleanup(object? state)
    {
        // Every ten minutes, deletes each entry whose ExpirationTime has passed, working from a
        // list built before any deletion so the index can change during the loop.
        try
        {
            _logger.LogDebug("Начинается периодическая очистка L2 кэша");

            // All comparisons use DateTime.UtcNow, matching the UTC times written by the Set
            // methods.
            var expiredFiles = _fileIndex.Values
                .Where(f => f.ExpirationTime < DateTime.UtcNow)
                .ToList();

            var deletedCount = 0;
            foreach (var fileInfo in expiredFiles)
            {
                try
                {
                    // File.Delete does not throw when the file is already missing, so such an
                    // entry is still removed from the index and counted.
                    File.Delete(fileInfo.FilePath);
                    _fileIndex.TryRemove(fileInfo.Key, out _);
                    deletedCount++;
                    _indexModified = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось удалить просроченный файл: {Key}", fileInfo.Key);
                }
            }

            if (deletedCount > 0)
            {
                _logger.LogDebug("Удалено просроченных файлов из L2 кэша: {Count}", deletedCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при периодической очистке L2 кэша");
        }
    }


    /// <inheritdoc/>
    public async Task<bool> RekeyAsync(string oldKey, string newKey, CancellationToken cancellationToken = default)
    {
        // Moves the cached file of oldKey so it is stored under newKey, reusing its size and
        // timestamps. Returns false if oldKey is not indexed, if its file is missing or if any
        // step throws; the old entry is taken out of the index first, so in all of these cases
        // after that point it stays removed.
        try
        {
            var oldLock = GetKeyLock(oldKey);

            await oldLock.WaitAsync(cancellationToken);
            try
            {
                // Check if key exists and remove it
                if (!_fileIndex.TryRemove(oldKey, out var fileInfo))
                    return false;

                // Both paths are recomputed from the keys; the new path usually sits in different
                // hash folders from the old one.
                var oldFilePath = GetFilePath(oldKey);
                var newFilePath = GetFilePath(newKey);

                // The index entry is already gone at this point, so a missing file also clears the
                // stale entry.
                if (!File.Exists(oldFilePath))
                {
                    _logger.LogDebug("RekeyAsync: файл {OldKey} не найден на диске, пропуск", oldKey);
                    return false;
                }

                // Создаём директорию назначения если нужно
                var dir = Path.GetDirectoryName(newFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Перезаписываем целевой файл если уже существует
                if (File.Exists(newFilePath))
                    File.Delete(newFilePath);

                // The earlier delete makes room, because this File.Move overload fails if the
                // destination exists.
                File.Move(oldFilePath, newFilePath);

                // The same CacheFileInfo object is reused, so CreationTime and ExpirationTime
                // carry over unchanged to the new key.
                fileInfo.Key = newKey;
                fileInfo.FilePath = newFilePath;
                // The indexer stores the entry under newKey, replacing any entry already there.
                _fileIndex[newKey] = fileInfo;

                _indexModified = true;

                _logger.LogDebug("RekeyAsync: {OldKey} -> {NewKey} (File.Move, {Size} байт)", oldKey, newKey, fileInfo.SizeBytes);
                return true;
            }
            finally
            {
                oldLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при RekeyAsync {OldKey} -> {NewKey}", oldKey, newKey);
            return false;
        }
    }

    /// <inheritdoc/>
    public List<string> FindKeysByFileId(Guid fileId)
    {
        // Format N gives 32 lowercase hex digits with no hyphens; keys are matched by
        // case-insensitive substring, so any key containing the GUID in that form is returned.
        var fileIdString = fileId.ToString("N");
        return _fileIndex.Keys
            .Where(key => key.Contains(fileIdString, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <inheritdoc/>
    public List<string> FindKeysWithPrefix(params string[] prefixes)
    {
        // Returns keys starting with at least one of the prefixes, ignoring case; with no prefixes
        // Any is always false, so the result is empty.
        return _fileIndex.Keys
            .Where(key => prefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Инвалидация prefix-ключей L2 (container/staging/bundle) и ключей-экземпляров.
    /// L2 не трогает file:{guid} — только prefix-ключи и exact-ключи.
    /// </summary>
    public async Task RemoveMatchingKeysAsync(
        IEnumerable<string> exactKeys,
        IEnumerable<string> childPrefixes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The set ignores case, so the same key named twice, once by exact match and once by
            // prefix, is removed only once.
            var toRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (exactKeys != null)
            {
                foreach (var key in exactKeys)
                {
                    // Exact keys are kept only if they are currently indexed, so unknown keys cost
                    // no lock waits later.
                    if (!string.IsNullOrEmpty(key) && _fileIndex.ContainsKey(key))
                        toRemove.Add(key);
                }
            }

            // Null or empty prefixes are dropped, since an empty prefix would match every key
            // through StartsWith.
            var prefixes = childPrefixes?.Where(p => !string.IsNullOrEmpty(p)).ToArray() ?? Array.Empty<string>();
            if (prefixes.Length > 0)
            {
                // Prefix matching goes through FindKeysWithPrefix, so it ignores case in the same
                // way.
                foreach (var key in FindKeysWithPrefix(prefixes))
                    toRemove.Add(key);
            }

            if (toRemove.Count == 0)
            {
                _logger.LogDebug("RemoveMatchingKeysAsync: совпадений в индексе L2 нет");
                return;
            }

            // Each key is then removed through RemoveAsync, which takes that key's own lock, one
            // key at a time.
            _logger.LogDebug("RemoveMatchingKeysAsync: удаляем {Count} ключей L2 (exact+дети, без file:{{guid}})", toRemove.Count);
            foreach (var key in toRemove)
                await RemoveAsync(key, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при RemoveMatchingKeysAsync (prefix-инвалидация L2)");
        }
    }

    /// <inheritdoc/>
    public async Task InvalidateFileAsync(Guid fileId, DateTime serverLastModified, CancellationToken cancellationToken = default)
    {
        try
        {
            // Находим все ключи, связанные с данным fileId
            var fileKeys = _fileIndex.Keys
                .Where(key => key.Contains(fileId.ToString("N"), StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Keys are found by the same GUID substring match as FindKeysByFileId; with no match
            // the method returns without taking any lock.
            if (!fileKeys.Any())
            {
                _logger.LogDebug("Нет закэшированных файлов для инвалидации fileId: {FileId}", fileId);
                return;
            }

            var invalidatedCount = 0;
            foreach (var key in fileKeys)
            {
                // Each key is locked on its own and looked up again inside the lock, since it may
                // have been removed after the key list was built.
                var keyLock = GetKeyLock(key);
                await keyLock.WaitAsync(cancellationToken);
                try
                {
                    // Removal happens only when the cached copy was created before
                    // serverLastModified. DateTime comparison ignores Kind, so serverLastModified
                    // must be in UTC to line up with the UTC CreationTime.
                    if (_fileIndex.TryGetValue(key, out var fileInfo))
                    {
                        // Проверяем, нужно ли инвалидировать файл
                        if (fileInfo.CreationTime < serverLastModified)
                        {
                            var filePath = GetFilePath(key);
                            await RemoveFileFromCacheAsync(key, filePath);
                            invalidatedCount++;
                            _logger.LogDebug("Инвалидирован устаревший файл в кэше: {Key} (локальное время: {LocalTime}, серверное: {ServerTime})",
                                key, fileInfo.CreationTime, serverLastModified);
                        }
                    }
                }
                finally
                {
                    keyLock.Release();
                }
            }

            if (invalidatedCount > 0)
            {
                _logger.LogInformation("Инвалидировано {Count} устаревших файлов для fileId: {FileId}", invalidatedCount, fileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при инвалидации кэша для fileId: {FileId}", fileId);
        }
    }

    /// <inheritdoc/>
    public bool IsFileCacheValid(string key, DateTime serverLastModified)
    {
        // Checks only freshness against the server time, with no expiry or file existence check;
        // equal times count as valid, since the test is greater-or-equal.
        if (!_fileIndex.TryGetValue(key, out var fileInfo))
            return false;

        // Кэш валиден, если локальный файл создан после последнего изменения на сервере
        return fileInfo.CreationTime >= serverLastModified;
    }

    /// <inheritdoc/>
    public async Task<VirtualFileInfo> GetMetadataAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // Ключ уже формируется в VirtualStorageProvider с префиксом "metadata:"
            var metadataKey = key;

            // The lock and the index use the key exactly as given, so metadata shares the same key
            // space, hashing and eviction as raw file content.
            var keyLock = GetKeyLock(key);
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                if (!_fileIndex.TryGetValue(metadataKey, out var fileInfo))
                {
                    _logger.LogDebug("Метаданные с ключом {Key} не найдены в индексе L2 кэша", key);
                    return null;
                }

                var filePath = GetFilePath(metadataKey);
                if (!File.Exists(filePath))
                {
                    _logger.LogWarning("Файл метаданных {FilePath} отсутствует в кэше, удаляем из индекса", filePath);
                    _fileIndex.TryRemove(metadataKey, out _);
                    return null;
                }

                if (fileInfo.ExpirationTime < DateTime.UtcNow)
                {
                    _logger.LogDebug("Метаданные {Key} истекли, удаляем из кэша", key);
                    await RemoveFileFromCacheAsync(metadataKey, filePath);
                    return null;
                }

                // Читаем и десериализуем метаданные
                var jsonContent = await File.ReadAllTextAsync(filePath, cancellationToken);
                // A file holding the JSON literal null deserializes to null and is handled below;
                // malformed JSON throws instead and reaches the outer catch, which returns null
                // and leaves the entry in place.
                var metadata = JsonSerializer.Deserialize<VirtualFileInfo>(jsonContent);

                // An entry that deserializes to null is deleted, so the next call reports a plain
                // miss instead of failing again.
                if (metadata == null)
                {
                    _logger.LogWarning("Не удалось десериализовать метаданные для {Key}", key);
                    await RemoveFileFromCacheAsync(metadataKey, filePath);
                    return null;
                }

                // Access stats change only after a successful read and deserialization, so failed
                // reads do not make an entry look recently used.
                fileInfo.LastAccessTime = DateTime.UtcNow;
                fileInfo.AccessCount++;

                _logger.LogDebug("Метаданные {Key} найдены в L2 кэше", key);
                return metadata;
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении метаданных {Key} из L2 кэша", key);
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task SetMetadataAsync(string key, VirtualFileInfo metadata, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        try
        {
            // Ключ уже формируется в VirtualStorageProvider с префиксом "metadata:"
            var metadataKey = key;

            // The metadata is serialized inside the lock, and its byte count, not the object, is
            // what the space check and SizeBytes use.
            var keyLock = GetKeyLock(key);
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                // Сериализуем метаданные в JSON
                var jsonContent = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // The byte count is taken in UTF-8 to match what WriteAllTextAsync writes by
                // default, so SizeBytes equals the file length.
                var jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonContent);

                // Проверяем место в кэше
                await EnsureCacheSpaceAsync(jsonBytes.Length, cancellationToken);

                // From here the write follows the same temp-file-and-move steps as SetAsync, so
                // the two kinds of entry are stored identically on disk.
                var filePath = GetFilePath(metadataKey);
                var directory = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Атомарная запись через временный файл + File.Move
                var tempFilePath = filePath + ".tmp";
                await File.WriteAllTextAsync(tempFilePath, jsonContent, cancellationToken);
                File.Move(tempFilePath, filePath, overwrite: true);

                // The new entry replaces any previous one for the key, resetting CreationTime for
                // the checks in IsMetadataCacheValid.
                var fileInfo = new CacheFileInfo
                {
                    Key = metadataKey,
                    FilePath = filePath,
                    SizeBytes = jsonBytes.Length,
                    CreationTime = DateTime.UtcNow,
                    LastAccessTime = DateTime.UtcNow,
                    ExpirationTime = DateTime.UtcNow.Add(expiration),
                    AccessCount = 1
                };

                _fileIndex.AddOrUpdate(metadataKey, fileInfo, (_, _) => fileInfo);
                _indexModified = true;

                _logger.LogDebug("Метаданные {Key} сохранены в L2 кэш, размер: {Size} байт, истекают: {Expiration}",
                    key, jsonBytes.Length, fileInfo.ExpirationTime);
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении метаданных {Key} в L2 кэш", key);
        }
    }

    /// <inheritdoc/>
    public bool IsMetadataCacheValid(string key, DateTime serverLastModified)
    {
        try
        {
            // Ключ уже формируется в VirtualStorageProvider с префиксом "metadata:"
            var metadataKey = key;

            // Valid only if the entry exists, has not expired and was created at or after
            // serverLastModified; the file's presence on disk is not checked.
            if (!_fileIndex.TryGetValue(metadataKey, out var fileInfo))
                return false;

            // Проверяем что кэш не истек
            if (fileInfo.ExpirationTime < DateTime.UtcNow)
                return false;

            // Если есть информация о времени модификации на сервере, сравниваем
            // CreationTime в кэше - это когда мы сохранили метаданные
            // serverLastModified - это когда были изменены метаданные на сервере
            if (fileInfo.CreationTime < serverLastModified)
                return false; // Кэш устарел

            // For example, an entry created at 12:00 UTC is still valid for a server time of 12:00
            // but stale for 12:01.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при проверке актуальности метаданных {Key}", key);
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<VirtualFileInfo>> GetDirectoryContentsAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // Ключ уже формируется в VirtualStorageProvider с префиксом "directory:"
            var directoryKey = key;

            var keyLock = GetKeyLock(key);
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                if (!_fileIndex.TryGetValue(directoryKey, out var fileInfo))
                {
                    _logger.LogDebug("📂 Содержимое директории с ключом {Key} не найдено в индексе L2 кэша", key);
                    return null;
                }

                var filePath = GetFilePath(directoryKey);
                if (!File.Exists(filePath))
                {
                    _logger.LogWarning("📂 Файл содержимого директории {FilePath} отсутствует в кэше, удаляем из индекса", filePath);
                    _fileIndex.TryRemove(directoryKey, out _);
                    return null;
                }

                if (fileInfo.ExpirationTime < DateTime.UtcNow)
                {
                    _logger.LogDebug("📂 Содержимое директории {Key} истекло, удаляем из кэша", key);
                    await RemoveFileFromCacheAsync(directoryKey, filePath);
                    return null;
                }

                // Читаем и десериализуем содержимое директории
                var jsonContent = await File.ReadAllTextAsync(filePath, cancellationToken);
                var contents = JsonSerializer.Deserialize<List<VirtualFileInfo>>(jsonContent);

                if (contents == null)
                {
                    _logger.LogWarning("📂 Не удалось десериализовать содержимое директории для {Key}", key);
                    await RemoveFileFromCacheAsync(directoryKey, filePath);
                    return null;
                }

                fileInfo.LastAccessTime = DateTime.UtcNow;
                fileInfo.AccessCount++;

                _logger.LogDebug("✅ Содержимое директории {Key} найдено в L2 кэше, элементов: {Count}", key, contents.Count);
                return contents;
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при получении содержимого директории {Key} из L2 кэша", key);
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task SetDirectoryContentsAsync(string key, IEnumerable<VirtualFileInfo> contents, TimeSpan expiration, CancellationToken cancellationToken = default)
    {
        try
        {
            // Ключ уже формируется в VirtualStorageProvider с префиксом "directory:"
            var directoryKey = key;

            var keyLock = GetKeyLock(key);
            await keyLock.WaitAsync(cancellationToken);
            try
            {
                // Materializing once lets the same list feed both the serialized JSON and the item
                // count in the log; a null contents throws here and is caught below.
                var contentsList = contents.ToList();

                // Сериализуем содержимое директории в JSON
                var jsonContent = JsonSerializer.Serialize(contentsList, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // SizeBytes and the space check use the UTF-8 byte count of the indented JSON, not
                // the number of listed items.
                var jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonContent);

                // Проверяем место в кэше
                await EnsureCacheSpaceAsync(jsonBytes.Length, cancellationToken);

                var filePath = GetFilePath(directoryKey);
                var directory = Path.GetDirectoryName(filePath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Атомарная запись через временный файл + File.Move
                var tempFilePath = filePath + ".tmp";
                await File.WriteAllTextAsync(tempFilePath, jsonContent, cancellationToken);
                File.Move(tempFilePath, filePath, overwrite: true);

                var fileInfo = new CacheFileInfo
                {
                    Key = directoryKey,
                    FilePath = filePath,
                    SizeBytes = jsonBytes.Length,
                    CreationTime = DateTime.UtcNow,
                    LastAccessTime = DateTime.UtcNow,
                    ExpirationTime = DateTime.UtcNow.Add(expiration),
                    AccessCount = 1
                };

                _fileIndex.AddOrUpdate(directoryKey, fileInfo, (_, _) => fileInfo);
                _indexModified = true;

                _logger.LogDebug("💾 Содержимое директории {Key} сохранено в L2 кэш, элементов: {Count}, размер: {Size} байт, истекает: {Expiration}",
                    key, contentsList.Count, jsonBytes.Length, fileInfo.ExpirationTime);
            }
            finally
            {
                keyLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при сохранении содержимого директории {Key} в L2 кэш", key);
        }
    }

    /// <inheritdoc/>
    public bool IsDirectoryContentsCacheValid(string key, DateTime serverLastModified)
    {
        try
        {
            // Ключ уже формируется в VirtualStorageProvider с префиксом "directory:"
            var directoryKey = key;

            // Same rules as IsMetadataCacheValid: present, not expired and created no earlier than
            // serverLastModified.
            if (!_fileIndex.TryGetValue(directoryKey, out var fileInfo))
                return false;

            // Проверяем что кэш не истек
            if (fileInfo.ExpirationTime < DateTime.UtcNow)
                return false;

            // Если есть информация о времени модификации на сервере, сравниваем
            if (fileInfo.CreationTime < serverLastModified)
                return false; // Кэш устарел

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при проверке актуальности содержимого директории {Key}", key);
            return false;
        }
    }

/// <summary>
/// Saves the index if dirty, then stops both timers and disposes every per-key semaphore; _disposed
/// makes repeated calls do nothing.
/// </summary>
public void Dispose()
    {
        if (!_disposed)
        {
            try
            {
                // Сохраняем актуальный индекс перед закрытием (если были изменения)
                SaveIndexIfModified(null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при сохранении индекса при закрытии кэша");
            }

            // Timers are disposed after the final save, so a tick that fires during the save still
            // finds them alive.
            _cleanupTimer?.Dispose();
            _indexSaveTimer?.Dispose();

            // Освобождаем все per-key семафоры
            foreach (var lockEntry in _keyLocks)
                lockEntry.Value.Dispose();
            // Clearing the dictionary after disposing drops references to semaphores that can no
            // longer be waited on.
            _keyLocks.Clear();

            _disposed = true;
        }
    }
}
