namespace BrameLor.Domain.Entities;

/// <summary>
/// Which channels a user wants for one notification type; keyed by (UserId, NotificationType).
/// </summary>
public class UserSubscription
{
    public long UserId { get; set; }

    public string NotificationType { get; set; } = string.Empty;

    public bool InAppEnabled { get; set; }

    public bool EmailEnabled { get; set; }

    public bool TelegramEnabled { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
