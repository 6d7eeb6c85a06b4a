namespace BrameLor.Application.VFS.Common;

/// <summary>
/// Файл проекта, найденный по имени.
/// </summary>
public class ProjectFileMatchDto
{
    public Guid FileId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? VirtualPath { get; set; }
    public Guid ProjectId { get; set; }
    public string? ProjectName { get; set; }
}
