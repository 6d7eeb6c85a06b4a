namespace BrameLor.Domain.Entities.Communication;

/// <summary>
/// A web push endpoint of a user; one per user and endpoint.
/// </summary>
public class PushSubscription
{
    public Guid Id { get; set; }

    public long UserId { get; set; }

    public string Endpoint { get; set; } = string.Empty;

    public string P256dh { get; set; } = string.Empty;

    public string Auth { get; set; } = string.Empty;

    public string? UserAgent { get; set; }

    public DateTime CreatedAt { get; set; }
}
