namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Интерфейс L3 кэша (сетевой кэш) для SSD буфера с быстрым чтением
/// </summary>
public interface INetworkCache
{
    /// <summary>
    /// Получить содержимое из L3 кэша
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Содержимое файла или null, если не найдено</returns>
    Task<byte[]?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить статистику L3 кэша
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Статистика кэша</returns>
    Task<CacheLevel3Statistics> GetStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить метаданные файла из L3 кэша
    /// </summary>
    /// <param name="key">Ключ кэша</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Метаданные файла или null, если не найдено</returns>
    Task<VirtualFileInfo?> GetMetadataAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить содержимое директории из L3 кэша
    /// </summary>
    /// <param name="key">Ключ кэша директории</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список файлов директории или null, если не найдено</returns>
    Task<IEnumerable<VirtualFileInfo>?> GetDirectoryContentsAsync(string key, CancellationToken cancellationToken = default);

}
