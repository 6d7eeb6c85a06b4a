namespace BrameLor.Domain.Entities;

/// <summary>
/// A notification shown to one user.
/// </summary>
public class Notification
{
    public Guid Id { get; set; }

    public long UserId { get; set; }

    public string Type { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? EntityType { get; set; }

    /// <summary>
    /// A Guid, so it cannot refer to entities with long keys, such as User.
    /// </summary>
    public Guid? EntityId { get; set; }

    public bool IsRead { get; set; }

    public DateTime CreatedAt { get; set; }
}
