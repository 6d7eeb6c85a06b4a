namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Интерфейс кэша файлов.
/// </summary>
public interface IFileCacheService
{
    /// <summary>
    /// Получает файл из кэша по ID версии.
    /// </summary>
    Task<byte[]?> GetCachedFileAsync(Guid fileVersionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохраняет файл в кэш.
    /// </summary>
    Task StoreCachedFileAsync(Guid fileVersionId, byte[] content, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает файл из кэша как поток.
    /// </summary>
    Task<Stream?> GetCachedFileStreamAsync(Guid fileVersionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохраняет файл в кэш из потока.
    /// </summary>
    Task StoreCachedFileStreamAsync(Guid fileVersionId, Stream stream, CachePriority priority = CachePriority.Normal, CancellationToken cancellationToken = default);

    /// <summary>
    /// Инвалидирует кэш для файла (удаляет все версии из кэша).
    /// </summary>
    Task InvalidateCacheAsync(Guid fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Инвалидирует кэш для конкретной версии файла.
    /// </summary>
    Task InvalidateVersionCacheAsync(Guid fileVersionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет, есть ли файл в кэше.
    /// </summary>
    Task<bool> IsCachedAsync(Guid fileVersionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает информацию о кэшированном файле (размер, путь).
    /// </summary>
    Task<CacheInfo?> GetCacheInfoAsync(Guid fileVersionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Предзагружает несколько файлов в кэш (prefetch).
    /// </summary>
    Task<int> PrefetchFilesAsync(IEnumerable<Guid> fileVersionIds, CachePriority priority = CachePriority.Low, CancellationToken cancellationToken = default);

    /// <summary>
    /// Очищает устаревший кэш (старше указанного времени).
    /// </summary>
    Task<int> CleanupOldCacheAsync(TimeSpan olderThan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Очищает кэш до указанного размера (LRU - удаляет наименее используемые файлы).
    /// </summary>
    Task<long> CleanupByLruAsync(long targetSizeBytes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает статистику кэша (общий размер, количество файлов, hit rate).
    /// </summary>
    Task<CacheStatistics> GetCacheStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Обновляет дату последнего использования кэшированного файла.
    /// </summary>
    Task TouchCacheEntryAsync(Guid fileVersionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает все записи кэша с информацией о файлах (для shadow copy).
    /// </summary>
    Task<List<CacheInfo>> GetAllCacheEntriesAsync(CancellationToken cancellationToken = default);
}
