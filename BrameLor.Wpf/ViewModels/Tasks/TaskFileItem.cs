namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// A file attached to a task, as the task detail lists it.
/// </summary>
public sealed class TaskFileItem
{
    public Guid TaskId { get; init; }
    public Guid FileId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string VirtualPath { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public string AttachmentType { get; init; } = string.Empty;
    public string? Description { get; init; }
    public long AttachedById { get; init; }
    public string AttachedByName { get; init; } = string.Empty;
    public DateTime AttachedAt { get; init; }
    public int? AttachedVersionNumber { get; init; }
    public bool IsRequired { get; init; }
    public string? MimeType { get; init; }
}
