using MediatR;

namespace BrameLor.Application.VFS.Queries.GetFileTree;

/// <summary>
/// Запрос на получение дерева файлов и папок
/// Реализует sparse loading - загружает только то, что нужно для текущего вида
/// </summary>
public class GetFileTreeQuery : IRequest<GetFileTreeQueryResult>
{
    /// <summary>
    /// Путь к папке для просмотра (по умолчанию корень)
    /// </summary>
    public string Path { get; init; } = "/";

    /// <summary>
    /// Глубина загрузки дочерних элементов
    /// 1 = только непосредственные потомки
    /// 0 = только сама папка
    /// -1 = рекурсивно (не рекомендуется для больших структур)
    /// </summary>
    public int MaxDepth { get; init; } = 1;

    /// <summary>
    /// Фильтр по проекту
    /// </summary>
    public Guid? ProjectId { get; init; }

    /// <summary>
    /// Включить скрытые файлы и папки
    /// </summary>
    public bool IncludeHidden { get; init; }

    /// <summary>
    /// Фильтр по расширению файлов (например, "*.docx", "*.pdf")
    /// </summary>
    public string? FileExtensionFilter { get; init; }

    /// <summary>
    /// Сортировка
    /// </summary>
    public FileTreeSortBy SortBy { get; init; }

    /// <summary>
    /// Направление сортировки
    /// </summary>
    public SortDirection SortDirection { get; init; }
}

/// <summary>
/// Результат запроса дерева файлов
/// </summary>
public class GetFileTreeQueryResult
{
    /// <summary>
    /// Папки в текущей папке
    /// </summary>
    public List<VirtualFolderResult> Folders { get; init; } = new();

    /// <summary>
    /// Файлы в текущей папке
    /// </summary>
    public List<VirtualFileResult> Files { get; init; } = new();

    /// <summary>
    /// Общее количество элементов
    /// </summary>
    public int TotalItems => Folders.Count + Files.Count;

    /// <summary>
    /// Общий размер файлов в папке
    /// </summary>
    public long TotalSize { get; init; }

    /// <summary>
    /// Текущий путь для просмотра
    /// </summary>
    public string Path { get; init; } = string.Empty;
}

/// <summary>
/// Результат для виртуальной папки
/// </summary>
public class VirtualFolderResult
{
    /// <summary>
    /// Fields left null (counts, size, project) mean the value was not filled in, which is
    /// different from zero.
    /// </summary>
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// Defaults mark every folder result as a directory, so code building these needs to set only
    /// the remaining fields.
    /// </summary>
    public System.IO.FileAttributes Attributes { get; init; } = System.IO.FileAttributes.Directory;
    public bool IsDirectory { get; init; } = true;
    public DateTime CreatedAt { get; init; }
    public string? CreatedBy { get; init; }
    public int? SubfoldersCount { get; init; }
    public int? FilesCount { get; init; }
    public long? TotalSize { get; init; }
    public Guid? ProjectId { get; init; }
}
