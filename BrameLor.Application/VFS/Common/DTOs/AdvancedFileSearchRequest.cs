namespace BrameLor.Application.VFS.Common.DTOs;

/// <summary>
/// Запрос расширенного поиска файлов
/// </summary>
public class AdvancedFileSearchRequest
{
    public string Query { get; set; } = string.Empty;
    public Guid? ProjectId { get; set; }
    public string[]? FileExtensions { get; set; }
    public int From { get; set; }
    /// <summary>
    /// Defaults to 20 when the caller does not set it.
    /// </summary>
    public int Size { get; set; } = 20;
}
