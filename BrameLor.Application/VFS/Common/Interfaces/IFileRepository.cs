using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Репозиторий для работы с файлами (VFS).
/// </summary>
public interface IFileRepository
{
    /// <summary>
    /// Метод возвращает файл по идентификатору.
    /// </summary>
    /// <param name="id">Идентификатор файла.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Файл или null, если не найден.</returns>
    Task<BrameLor.Domain.Entities.File?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод возвращает файл по виртуальному пути.
    /// </summary>
    /// <param name="path">Виртуальный путь к файлу.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Файл или null, если не найден.</returns>
    Task<BrameLor.Domain.Entities.File?> GetByPathAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод возвращает список файлов в папке по пути.
    /// </summary>
    /// <param name="folderPath">Путь к папке.</param>
    /// <param name="projectId">Опциональный идентификатор проекта для фильтрации.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Список файлов в папке.</returns>
    Task<List<BrameLor.Domain.Entities.File>> GetByFolderPathAsync(string folderPath, Guid? projectId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод реализует Get All Files Recursively Async.
    /// </summary>
    Task<List<BrameLor.Domain.Entities.File>> GetAllFilesRecursivelyAsync(string pathPrefix, Guid? projectId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод возвращает список файлов в проекте.
    /// </summary>
    /// <param name="projectId">Идентификатор проекта.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Список файлов в проекте.</returns>
    Task<List<BrameLor.Domain.Entities.File>> GetByProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод возвращает список файлов, прикрепленных к задаче.
    /// </summary>
    /// <param name="taskId">Идентификатор задачи.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Список файлов, прикрепленных к задаче.</returns>
    Task<List<BrameLor.Domain.Entities.File>> GetByTaskAsync(Guid taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод реализует Search By Name Async.
    /// </summary>
    Task<List<BrameLor.Domain.Entities.File>> SearchByNameAsync(string searchTerm, Guid? projectId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод создает файл.
    /// </summary>
    /// <param name="file">Файл.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Созданный файл.</returns>
    Task<BrameLor.Domain.Entities.File> CreateAsync(BrameLor.Domain.Entities.File file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод обновляет файл.
    /// </summary>
    /// <param name="file">Файл.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Task.</returns>
    Task UpdateAsync(BrameLor.Domain.Entities.File file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод удаляет файл по идентификатору.
    /// </summary>
    /// <param name="id">Идентификатор файла.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Task.</returns>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Метод проверяет, существует ли файл по пути.
    /// </summary>
    /// <param name="path">Виртуальный путь.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>True, если файл существует.</returns>
    Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default);
}
