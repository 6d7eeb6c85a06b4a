namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Интерфейс драйвера VFS для файловой системы
/// </summary>
public interface IVFSDriver : IDisposable
{
    /// <summary>
    /// Запустить драйвер VFS и смонтировать диск
    /// </summary>
    /// <param name="mountPoint">Точка монтирования (например, "B:")</param>
    Task StartAsync(string mountPoint = "B:");

    /// <summary>
    /// Остановить драйвер VFS
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Проверить, запущен ли драйвер
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Получить точку монтирования
    /// </summary>
    string MountPoint { get; }

    /// <summary>
    /// Получить обработчик файловой системы
    /// </summary>
    IFileSystemHandler FileSystemHandler { get; }

    /// <summary>
    /// Событие изменения статуса драйвера
    /// </summary>
    event EventHandler<VFSStatusEventArgs>? StatusChanged;

    /// <summary>
    /// Получить статистику драйвера
    /// </summary>
    VFSStatistics GetStatistics();

    /// <summary>
    /// Уведомить об изменении файла локальным приложением
    /// </summary>
    /// <param name="filePath">Путь к файлу</param>
    /// <param name="isDirectory">Является ли объект папкой</param>
    /// <param name="fileId">ID файла на сервере</param>
    void NotifyFileCreated(string filePath, bool isDirectory, Guid? fileId = null);

    /// <summary>
    /// Уведомить об удалении файла локальным приложением
    /// </summary>
    /// <param name="filePath">Путь к файлу</param>
    /// <param name="isDirectory">Является ли объект папкой</param>
    /// <param name="fileId">ID файла на сервере</param>
    void NotifyFileDeleted(string filePath, bool isDirectory, Guid? fileId = null);

    /// <summary>
    /// Уведомить о переименовании файла локальным приложением
    /// </summary>
    /// <param name="oldFilePath">Старый путь к файлу</param>
    /// <param name="newFilePath">Новый путь к файлу</param>
    /// <param name="isDirectory">Является ли объект папкой</param>
    /// <param name="fileId">ID файла на сервере</param>
    void NotifyFileRenamed(string oldFilePath, string newFilePath, bool isDirectory, Guid? fileId = null);

    /// <summary>
    /// Уведомить об изменении файла локальным приложением
    /// </summary>
    /// <param name="filePath">Путь к файлу</param>
    /// <param name="isDirectory">Является ли объект папкой</param>
    /// <param name="fileId">ID файла на сервере</param>
    void NotifyFileModified(string filePath, bool isDirectory, Guid? fileId = null);

    /// <summary>
    /// Принудительно обновить директорию в проводнике Windows
    /// </summary>
    /// <param name="directoryPath">Путь к директории</param>
    void RefreshDirectory(string directoryPath = @"\");
    /// <summary>
    /// Инвалидировать кэш для конкретного файла и связанных директорий
    /// </summary>
    /// <param name="fileId">ID файла на сервере</param>
    /// <param name="reason">Причина инвалидации</param>
    void InvalidateFileCache(Guid fileId, string reason);

    /// <summary>
    /// Полностью очистить все кэши VFS
    /// </summary>
    Task InvalidateAllCachesAsync();

    /// <summary>
    /// Безопасно завершить работу драйвера ФС: снять все серверные блокировки.
    /// </summary>
    Task ReleaseAllServerLocksAsync();
}
