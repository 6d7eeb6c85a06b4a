namespace BrameLor.Wpf.Services.Communication;

/// <summary>
/// The user's stored notifications: the list, the unread count, and marking them read.
/// </summary>
public interface INotificationService
{
    /// <summary>isRead false asks for the unread ones only; any other value for all of them.</summary>
    Task<List<NotificationDto>> GetNotificationsAsync(bool? isRead = null, int limit = 50, int offset = 0);
    Task<int> GetUnreadCountAsync();
    Task MarkAsReadAsync(Guid notificationId);
    Task MarkAllAsReadAsync();
}
