namespace BrameLor.Application.VFS.Common.DTOs;

/// <summary>
/// Результат поиска файлов: one page of hits and the count of all of them.
/// </summary>
public class FileSearchResult
{
    public List<ProjectFileMatchDto> Files { get; set; } = new();
    public long TotalCount { get; set; }
    public long SearchTimeMs { get; set; }
}
