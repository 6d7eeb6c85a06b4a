namespace BrameLor.Domain.Entities;

/// <summary>
/// One audited action of a user.
/// </summary>
public class AuditLog
{
    public Guid Id { get; set; }

    public long UserId { get; set; }

    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// EntityType and EntityId are optional, so an action need not name an entity.
    /// </summary>
    public string? EntityType { get; set; }

    public DateTime Timestamp { get; set; }

    public Guid? EntityId { get; set; }

    public string? Details { get; set; }

    public string? IpAddress { get; set; }

    public User User { get; set; } = null!;
}
