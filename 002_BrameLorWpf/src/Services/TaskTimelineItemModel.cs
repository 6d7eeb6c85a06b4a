namespace BrameLor.Wpf.Services;

/// <summary>
/// A task of the current user placed on a timeline, from its creation to its deadline.
/// </summary>
public sealed class TaskTimelineItemModel
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public string Title { get; init; } = string.Empty;
    public long StatusId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? DeadlineAt { get; init; }
}
