namespace BrameLor.Application.VFS.Commands.WriteFile;

/// <summary>
/// Результат записи в файл
/// </summary>
public class WriteFileCommandResult
{
    public Guid FileId { get; set; }
    /// <summary>
    /// Length of the request data; NewFileSize holds the whole stored content length.
    /// </summary>
    public long BytesWritten { get; set; }
    public long NewFileSize { get; set; }
    public int NewVersionNumber { get; set; }
    public string NewFileHash { get; set; } = string.Empty;
    public DateTime WrittenAt { get; set; }
    public string Message { get; set; } = string.Empty;
}
