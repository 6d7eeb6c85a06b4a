using System.Net.Http.Json;

namespace BrameLor.Wpf.Services.Communication;

/// <summary>
/// Notifications over HTTP (api/notifications); a failed request throws HttpRequestException.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly HttpClient _httpClient;

    public NotificationService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<List<NotificationDto>> GetNotificationsAsync(bool? isRead = null, int limit = 50, int offset = 0)
    {
        // isRead true sends no filter, so it returns read and unread alike, the same as null.
        var unreadOnly = isRead == false ? "&unreadOnly=true" : string.Empty;
        var response = await _httpClient.GetAsync($"api/notifications?limit={limit}&offset={offset}{unreadOnly}");
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list, so the result is never null.
        return await response.Content.ReadFromJsonAsync<List<NotificationDto>>() ?? [];
    }

    public async Task<int> GetUnreadCountAsync()
    {
        var response = await _httpClient.GetAsync("api/notifications/unread-count");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<int>();
    }

    /// <summary>
    /// Posts with no body; only the status code is checked.
    /// </summary>
    public async Task MarkAsReadAsync(Guid notificationId) =>
        (await _httpClient.PostAsync($"api/notifications/{notificationId}/read", null)).EnsureSuccessStatusCode();

    public async Task MarkAllAsReadAsync() =>
        (await _httpClient.PostAsync("api/notifications/read-all", null)).EnsureSuccessStatusCode();
}
