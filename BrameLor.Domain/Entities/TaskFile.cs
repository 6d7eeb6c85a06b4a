namespace BrameLor.Domain.Entities;

/// <summary>
/// A file attached to a task; keyed by (TaskId, FileId).
/// </summary>
public class TaskFile
{
    public Guid TaskId { get; set; }

    public Guid FileId { get; set; }

    public string AttachmentType { get; set; } = string.Empty;

    public string? Description { get; set; }

    public long AttachedById { get; set; }

    public DateTime AttachedAt { get; set; }

    public int? AttachedVersionNumber { get; set; }

    public bool IsRequired { get; set; }

    public File File { get; set; } = null!;

    public User AttachedBy { get; set; } = null!;

    public Task Task { get; set; } = null!;
}
