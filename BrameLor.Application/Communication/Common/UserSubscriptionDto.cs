/*
 * One user's delivery switches for a notification type: in-app, email and Telegram flags, plus
 * creation and update times.
 */
namespace BrameLor.Application.Communication.Common;

public class UserSubscriptionDto
{
    public Guid Id { get; set; }
    public long UserId { get; set; }
    public string NotificationType { get; set; } = string.Empty;
    public bool InAppEnabled { get; set; }
    public bool EmailEnabled { get; set; }
    public bool TelegramEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
