namespace BrameLor.Domain.Entities;

/// <summary>
/// One change of the virtual file system, kept so clients can replay what they missed.
/// </summary>
public class VfsEventLog
{
    public long Id { get; set; }

    public DateTime OccurredAt { get; set; }

    public string Path { get; set; } = string.Empty;

    public string ChangeType { get; set; } = string.Empty;

    public bool IsDirectory { get; set; }

    public string? OldPath { get; set; }

    public Guid? FileId { get; set; }
}
