using File = BrameLor.Domain.Entities.File;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Интерфейс для индексирования файлов в поисковом индексе.
/// </summary>
public interface IFileIndexService
{
    /// <summary>
    /// Индексирует файл в поисковом индексе.
    /// </summary>
    /// <param name="file">Файл для индексирования</param>
    /// <param name="content">Содержимое файла (опционально, для полнотекстового индексирования)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если файл успешно проиндексирован</returns>
    Task<bool> IndexFileAsync(File file, byte[]? content = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет файл из поискового индекса.
    /// </summary>
    /// <param name="fileId">ID файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если файл успешно удален из индекса</returns>
    Task<bool> RemoveFileFromIndexAsync(Guid fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Обновляет файл в поисковом индексе.
    /// </summary>
    /// <param name="file">Файл для обновления</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если файл успешно обновлен в индексе</returns>
    Task<bool> UpdateFileIndexAsync(File file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Массово индексирует файлы в поисковом индексе.
    /// </summary>
    /// <param name="files">Файлы для индексирования</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Количество успешно проиндексированных файлов</returns>
    Task<int> BulkIndexFilesAsync(IEnumerable<File> files, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет доступность поискового индекса.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если индекс доступен и работает корректно</returns>
    Task<bool> IsSearchIndexHealthyAsync(CancellationToken cancellationToken = default);
}
