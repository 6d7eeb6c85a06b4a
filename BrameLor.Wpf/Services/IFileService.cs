using BrameLor.Application.Projects.Common;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.VFS.Common;
using BrameLor.Application.VFS.Queries.GetFileLocation;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Each operation has sync and async forms; paths are virtual and start at "/".
/// </summary>
public interface IFileService
{
    /// <summary>Срабатывает после успешных локальных операций с файлами/папками в сетевом дереве.</summary>
    event EventHandler<FileSystemChangedEventArgs>? FileSystemChanged;

    DirectoryTreeDto GetFileTree(string virtualPath = "/");
    Task<DirectoryTreeDto> GetFileTreeAsync(string virtualPath = "/");
    FileMetadataDto GetFileMetadata(string virtualPath);
    Task<FileMetadataDto> GetFileMetadataAsync(string virtualPath);
    CreateFileResult CreateFolder(string virtualPath);
    Task<CreateFileResult> CreateFolderAsync(string virtualPath);
    bool DeleteFile(string virtualPath, bool isDirectory);
    Task<bool> DeleteFileAsync(string virtualPath, bool isDirectory);
    bool RenameFile(string oldVirtualPath, string newVirtualPath);
    Task<bool> RenameFileAsync(string oldVirtualPath, string newVirtualPath);
    UploadResult UploadFile(string localFilePath, string virtualPath);
    Task<UploadResult> UploadFileAsync(string localFilePath, string virtualPath);
    byte[] ReadFile(string virtualPath);
    Task<byte[]> ReadFileAsync(string virtualPath);
    bool DownloadFile(string virtualPath, string localDestinationPath);
    Task<bool> DownloadFileAsync(string virtualPath, string localDestinationPath);
    bool OpenFile(string virtualPath);
    Task<bool> OpenFileAsync(string virtualPath);
    /// <summary>
    /// Returns null when the virtual path has no local copy.
    /// </summary>
    string? GetPhysicalPath(string virtualPath);

    Task<FileLocationDto?> GetFileLocationAsync(Guid fileId);

    /// <summary>
    /// hasExtension controls whether names are compared case-insensitively.
    /// </summary>
    Task<IEnumerable<TaskDto>> GetRelatedTasksAsync(string virtualPath);

    /// <summary>
    /// Задачи в проходящих проектах, в которых есть файл с тем же именем (имя без пути; для файлов с расширением — без учёта регистра).
    /// </summary>
    Task<IReadOnlyList<TaskFileMatchDto>> GetTasksByFileNameAsync(string fileName, bool hasExtension = true);

    /// <summary>Файлы проекта с <see cref="ProjectFileMatchDto.ProjectMatchLabel"/>: базовое имя совпадает с материалом (не папка), либо тот же корень имени файла-материала; исключён выбранный файл.</summary>
    Task<IReadOnlyList<ProjectFileMatchDto>> GetProjectFilesByNameAsync(
        string fileName,
        Guid projectId,
        bool hasExtension = true);

    Task<IEnumerable<ProjectDto>> GetRelatedProjectsAsync(string virtualPath);

    Task<List<FileVersionInfoDto>> GetFileVersionsAsync(string virtualPath);
    /// <summary>
    /// Version numbers are the ones reported by GetFileVersionsAsync.
    /// </summary>
    Task<byte[]> DownloadFileVersionAsync(string virtualPath, int versionNumber);
}
