namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Sends push notifications to a single user by id. Check IsEnabled before relying on delivery.
/// </summary>
public interface IPushNotificationService
{
    bool IsEnabled { get; }

    /// <summary>
    /// The URL is relative, and the tag labels the notification.
    /// </summary>
    Task SendToUserAsync(
        long userId,
        string title,
        string body,
        string relativeUrl,
        string tag,
        CancellationToken cancellationToken = default);

    /// <summary>Входящий WebRTC-звонок: только staff, без тега <c>tauri</c> (нативный колокольчик Tauri дублировал системный PWA с кнопкой «Ответить» — инв. 18.2).</summary>
    Task SendIncomingCallInviteAsync(
        long calleeUserId,
        string callerDisplayName,
        long callerUserId,
        CancellationToken cancellationToken = default);
}
