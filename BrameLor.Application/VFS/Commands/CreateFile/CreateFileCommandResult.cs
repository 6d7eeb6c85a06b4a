namespace BrameLor.Application.VFS.Commands.CreateFile;

/// <summary>
/// Результат создания файла или папки
/// </summary>
public class CreateFileCommandResult
{
    /// <summary>
    /// Defaults to false. The string members start empty rather than null, so callers can read
    /// Name, VirtualPath and Message without a null check.
    /// </summary>
    public bool Success { get; set; }
    public Guid FileId { get; set; }
    public string VirtualPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public bool IsDirectory { get; set; }
    public FileAttributes Attributes { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime LastWriteTime { get; set; }
    public DateTime LastAccessTime { get; set; }
    public Guid? ProjectId { get; set; }
    public int? Version { get; set; }
    public bool IsCached { get; set; }
    public bool IsLocked { get; set; }
    public string Message { get; set; } = string.Empty;
}
