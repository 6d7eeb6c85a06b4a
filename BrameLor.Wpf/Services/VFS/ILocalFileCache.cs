namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Интерфейс для локального L2 разделяемого кэша с LRU вытеснением.
/// Для локального зеркала meta.db, file.db, data.bin.
/// L1 кэш расположен отдельно в каждом VFSFileStream.
/// </summary>
public interface ILocalFileCache
{
    /// <summary>
    /// Получить содержимое из L2 кэша
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Содержимое файла или null, если не найдено</returns>
    Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохранить в L2 кэш
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="content">Содержимое файла</param>
    /// <param name="expiration">Время жизни в кэше</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task SetAsync(string key, byte[] content, TimeSpan expiration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удалить из L2 кэша
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Очистить весь L2 кэш
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    Task ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить статистику L2 кэша
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Статистика кэша</returns>
    Task<CacheLevel2Statistics> GetStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Инвалидировать файл в зависимости от состояния на сервере
    /// </summary>
    /// <param name="fileId">ID объекта на сервере</param>
    /// <param name="serverLastModified">Время последнего изменения на сервере</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task InvalidateFileAsync(Guid fileId, DateTime serverLastModified, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверить актуальность кэшированного файла по времени последнего изменения на сервере
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="serverLastModified">Время последнего изменения на сервере</param>
    /// <returns>true, если кэш актуален</returns>
    bool IsFileCacheValid(string key, DateTime serverLastModified);

    /// <summary>
    /// Проверить, есть ли файл в кэше (независимо от актуальности)
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <returns>true, если файл есть в кэше</returns>
    bool ContainsFile(string key);

    /// <summary>
    /// Переименовать ключ локального L2 кэша без перезаписи содержимого.
    /// Если ключ отсутствует, метод завершается без изменений и без ошибки.
    /// </summary>
    /// <param name="oldKey">Старый ключ кэша</param>
    /// <param name="newKey">Новый ключ кэша</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>true если ключ найден и переименован</returns>
    Task<bool> RekeyAsync(string oldKey, string newKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Пакетно удалить точные ключи и их файловые дочерние записи <c>{childPrefix}#file</c>.
    /// Namespace metadata/dirlist намеренно не затрагивается.
    /// </summary>
    Task RemoveMatchingKeysAsync(
        IEnumerable<string> exactKeys,
        IEnumerable<string> childPrefixes,
        CancellationToken cancellationToken = default);
    
    #region Методы кэширования метаданных файлов
    
    /// <summary>
    /// Получить метаданные файла из L2 кэша
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Метаданные файла или null, если не найдено</returns>
    Task<VirtualFileInfo?> GetMetadataAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохранить метаданные файла в L2 кэш
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="metadata">Метаданные файла</param>
    /// <param name="expiration">Время жизни в кэше</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task SetMetadataAsync(string key, VirtualFileInfo metadata, TimeSpan expiration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверить актуальность кэшированных метаданных по времени последнего изменения на сервере
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="serverLastModified">Время последнего изменения на сервере</param>
    /// <returns>true, если кэш актуален</returns>
    bool IsMetadataCacheValid(string key, DateTime serverLastModified);

    #endregion

    #region Методы кэширования содержимого директорий

    /// <summary>
    /// Получить содержимое директории из L2 кэша
    /// </summary>
    /// <param name="key">Ключ кэша директории</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список файлов директории или null, если не найдено</returns>
    Task<IEnumerable<VirtualFileInfo>?> GetDirectoryContentsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохранить содержимое директории в L2 кэш
    /// </summary>
    /// <param name="key">Ключ кэша директории</param>
    /// <param name="contents">Список файлов в директории</param>
    /// <param name="expiration">Время жизни в кэше</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task SetDirectoryContentsAsync(string key, IEnumerable<VirtualFileInfo> contents, TimeSpan expiration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверить актуальность кэша содержимого директории
    /// </summary>
    /// <param name="key">Ключ кэша директории</param>
    /// <param name="serverLastModified">Время последнего изменения директории на сервере</param>
    /// <returns>true, если кэш актуален</returns>
    bool IsDirectoryContentsCacheValid(string key, DateTime serverLastModified);

    #endregion
}
