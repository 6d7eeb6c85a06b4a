using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// A file attached to or detached from a task, pushed by the server or raised locally.
/// </summary>
public sealed class TaskFileChangedClientModel
{
    public Guid TaskId { get; init; }
    public Guid ProjectId { get; init; }
    public Guid FileId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string? VirtualPath { get; init; }
    public string? TaskTitle { get; init; }
    public string? TaskReadableId { get; init; }
    public string? ProjectName { get; init; }
    /// <summary>"Attached" or "Detached".</summary>
    public string ChangeType { get; init; } = string.Empty;
    public DateTime? AttachedAt { get; init; }
    public int TotalFilesCount { get; init; }
    public int UnreadFilesCount { get; init; }

    public bool IsAttached => ChangeType == TaskFileChangedNotificationDto.ChangeTypeAttached;
    public bool IsDetached => ChangeType == TaskFileChangedNotificationDto.ChangeTypeDetached;
}
