/*
 * MediatR notification for a change to a file in the virtual file system, naming the file, its
 * path and the acting user.
 */
namespace BrameLor.Domain.Events.VFS;

/// <summary>
/// Событие изменения файла в VFS
/// </summary>
public record FileChangedEvent() : MediatR.INotification
{
    public required Guid FileId { get; init; }
    public required string FilePath { get; init; }
    public required string ChangeType { get; init; }
    /// <summary>
    /// Nullable, so handlers must cope with no previous path.
    /// </summary>
    public string? OldPath { get; init; }
    public required long UserId { get; init; }
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
