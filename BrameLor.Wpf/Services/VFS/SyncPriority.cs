namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Приоритет синхронизации файла
/// </summary>
public enum SyncPriority
{
    /// <summary>
    /// Низкий приоритет - фоновая синхронизация
    /// </summary>
    Low = 0,
    
    /// <summary>
    /// Нормальный приоритет - обычная синхронизация
    /// </summary>
    Normal = 1,
    
    /// <summary>
    /// Высокий приоритет - приоритетная синхронизация
    /// </summary>
    High = 2,
    
    /// <summary>
    /// Критический приоритет - немедленная загрузка на сервер
    /// </summary>
    Critical = 3
}
