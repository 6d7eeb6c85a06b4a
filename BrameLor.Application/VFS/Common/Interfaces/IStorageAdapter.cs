using BrameLor.Domain.ValueObjects;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Интерфейс адаптера хранения.
/// Обеспечивает сохранение, получение и удаление файлов из хранилища.
/// </summary>
public interface IStorageAdapter
{
    // Property
    
    /// <summary>
    /// Получает тип адаптера хранения.
    /// </summary>
    string StorageType { get; }
    
    // File storage operations
    
    /// <summary>
    /// Сохраняет файл в хранилище.
    /// </summary>
    /// <param name="content">Содержимое файла</param>
    /// <param name="relativePath">Относительный путь к файлу</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <param name="allowOverwrite">Разрешить перезапись существующего файла с тем же хешем</param>
    /// <returns>Полный путь к сохраненному файлу</returns>
    Task<string> StoreFileAsync(byte[] content, string relativePath, CancellationToken cancellationToken = default, bool allowOverwrite = true);
    
    /// <summary>
    /// Получает содержимое файла из хранилища.
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Содержимое файла</returns>
    Task<byte[]> RetrieveFileAsync(string storagePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает диапазон содержимого файла из хранилища.
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="offset">Смещение относительно начала файла</param>
    /// <param name="length">Запрашиваемая длина</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Содержимое файла для указанного диапазона</returns>
    Task<byte[]> RetrieveFileRangeAsync(string storagePath, long offset, int length, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает поток для чтения файла.
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Поток для чтения файла</returns>
    Task<Stream?> GetFileStreamAsync(string storagePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Сохраняет файл из потока.
    /// </summary>
    /// <param name="stream">Поток с содержимым файла</param>
    /// <param name="relativePath">Относительный путь к файлу</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <param name="allowOverwrite">Разрешить перезапись существующего файла с тем же хешем</param>
    /// <returns>Путь к сохраненному файлу</returns>
    Task<string> StoreFileStreamAsync(Stream stream, string relativePath, CancellationToken cancellationToken = default, bool allowOverwrite = true);
    
    /// <summary>
    /// Удаляет файл из хранилища.
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если файл был успешно удален, иначе false</returns>
    Task<bool> DeleteFileAsync(string storagePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Проверяет существование файла в хранилище.
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если файл существует, иначе false</returns>
    Task<bool> FileExistsAsync(string storagePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает информацию о файле в хранилище.
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о файле</returns>
    Task<StorageFileInfo?> GetFileInfoAsync(string storagePath, CancellationToken cancellationToken = default);
    
    // URL generation for direct access
    
    /// <summary>
    /// Получает URL для прямого доступа к файлу (например, для загрузки в браузере).
    /// </summary>
    /// <param name="storagePath">Путь к файлу в хранилище</param>
    /// <param name="expirationTime">Время, в течение которого URL будет действителен</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>URL для доступа к файлу</returns>
    Task<string> GetTemporaryDownloadUrlAsync(string storagePath, TimeSpan expirationTime, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает URL для загрузки файла в хранилище (например, для загрузки с клиента).
    /// </summary>
    /// <param name="relativePath">Относительный путь, где будет сохранен файл</param>
    /// <param name="expirationTime">Время, в течение которого URL будет действителен</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>URL для загрузки файла</returns>
    Task<string> GetTemporaryUploadUrlAsync(string relativePath, TimeSpan expirationTime, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Копирует файл из одного расположения в другое.
    /// </summary>
    /// <param name="sourceStoragePath">Путь к исходному файлу</param>
    /// <param name="destinationStoragePath">Путь к целевому файлу</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если копирование произошло успешно, иначе false</returns>
    Task<bool> CopyFileAsync(string sourceStoragePath, string destinationStoragePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Перемещает файл из одного расположения в другое.
    /// </summary>
    /// <param name="sourceStoragePath">Путь к исходному файлу</param>
    /// <param name="destinationStoragePath">Путь к целевому файлу</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если перемещение произошло успешно, иначе false</returns>
    Task<bool> MoveFileAsync(string sourceStoragePath, string destinationStoragePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Перемещает папку (рекурсивно все файлы и подпапки) в новое расположение.
    /// Пути — относительные от корня хранилища.
    /// </summary>
    Task<bool> TryMoveFolderAsync(string sourceRelative, string destinationRelative, CancellationToken cancellationToken = default);
    
    // Directory operations
    
    /// <summary>
    /// Удаляет директорию и её содержимое из хранилища.
    /// </summary>
    /// <param name="directoryPath">Путь к директории</param>
    /// <param name="recursive">Рекурсивное удаление вложенных директорий и файлов</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если удаление произошло успешно, иначе false</returns>
    Task<bool> DeleteDirectoryAsync(string directoryPath, bool recursive = false, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Проверяет существование директории в хранилище.
    /// </summary>
    /// <param name="directoryPath">Путь к директории</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если директория существует, иначе false</returns>
    Task<bool> DirectoryExistsAsync(string directoryPath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает список файлов в директории.
    /// </summary>
    /// <param name="folderPath">Путь к директории</param>
    /// <param name="recursive">Включать ли вложенные директории</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список информации о файлах в директории</returns>
    Task<List<StorageFileInfo>> ListFilesAsync(string folderPath, bool recursive = false, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Выполняет проверку доступности и работоспособности хранилища.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о состоянии хранилища</returns>
    Task<StorageHealthCheck> CheckHealthAsync(CancellationToken cancellationToken = default);
} 
