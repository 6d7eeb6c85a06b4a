namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Фабрика для создания адаптеров хранения.
/// </summary>
public interface IStorageAdapterFactory
{
    /// <summary>
    /// Создает адаптер хранения по умолчанию.
    /// </summary>
    IStorageAdapter CreateDefault();
    
    /// <summary>
    /// Создает адаптер хранения по умолчанию асинхронно.
    /// </summary>
    Task<IStorageAdapter> CreateDefaultAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Создает адаптер хранения по указанному типу.
    /// </summary>
    /// <param name="adapterType">Тип адаптера ("LocalServer", "FTP", и т.д.)</param>
    IStorageAdapter Create(string adapterType);
    
    /// <summary>
    /// Создает адаптер хранения по указанному типу асинхронно.
    /// </summary>
    /// <param name="adapterType">Тип адаптера ("LocalServer", "FTP", и т.д.)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task<IStorageAdapter> CreateAsync(string adapterType, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает список доступных типов адаптеров.
    /// </summary>
    IEnumerable<string> GetAvailableAdapterTypes();
    
    /// <summary>
    /// Проверяет доступность адаптера определенного типа.
    /// </summary>
    /// <param name="adapterType">Тип адаптера для проверки</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task<bool> IsAdapterAvailableAsync(string adapterType, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Создает адаптер с указанием стратегии fallback.
    /// </summary>
    /// <param name="primaryAdapterType">Основной тип адаптера</param>
    /// <param name="fallbackAdapterType">Резервный тип адаптера</param>
    IStorageAdapter CreateWithFallback(string primaryAdapterType, string fallbackAdapterType = "LocalServer");
} 
