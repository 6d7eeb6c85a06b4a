namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Интерфейс высокоуровневого сервиса VFS для управления виртуальной файловой системой
/// </summary>
public interface IVFSService
{
    /// <summary>
    /// Запустить VFS сервис и смонтировать диск
    /// </summary>
    Task StartVFSAsync();

    /// <summary>
    /// Остановить VFS сервис и размонтировать диск
    /// </summary>
    Task StopVFSAsync();

    /// <summary>
    /// Перезапустить VFS сервис
    /// </summary>
    Task RestartVFSAsync();

    /// <summary>
    /// Проверить, запущен ли VFS сервис
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Получить точку монтирования VFS
    /// </summary>
    string MountPoint { get; }

    /// <summary>
    /// Событие изменения статуса VFS сервиса
    /// </summary>
    event EventHandler<VFSServiceStatusEventArgs>? StatusChanged;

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
}
