namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Интерфейс детектора сетевых условий (эвристическая определение типа сети)
/// </summary>
public interface INetworkDetectionService
{
    /// <summary>
    /// Определить тип сетевого подключения
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Тип сети</returns>
    Task<NetworkType> DetectNetworkTypeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Измерить пропускную способность сети (Mbps)
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Пропускная способность в Mbps</returns>
    Task<int> MeasureBandwidthAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Измерить задержку сети (ms)
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Задержка в мс</returns>
    Task<int> MeasureLatencyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверить доступность сервера
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Доступен ли сервер</returns>
    Task<bool> IsServerReachableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить информацию о качестве сети
    /// </summary>
    /// <param name="forceRefresh">Принудительное обновление</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о качестве сети</returns>
    Task<NetworkQuality> GetNetworkQualityAsync(bool forceRefresh = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Очистить кэш информации о сети
    /// </summary>
    void ClearNetworkQualityCache();

    /// <summary>
    /// Проверить, есть ли валидный кэш информации о сети
    /// </summary>
    /// <returns>True, если кэш валидный</returns>
    bool HasValidNetworkQualityCache();

    /// <summary>
    /// Обновить информацию о скорости сети на основе реальной передачи файла
    /// </summary>
    /// <param name="bandwidthMbps">Реальная скорость передачи в Мбит/с</param>
    void UpdateFromRealTransfer(double bandwidthMbps);

    /// <summary>
    /// Событие обновления информации о сети
    /// </summary>
    event EventHandler<NetworkQuality>? NetworkQualityUpdated;
}
