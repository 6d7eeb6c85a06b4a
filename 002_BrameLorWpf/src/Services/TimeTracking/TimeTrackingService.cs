using System.Net;
using System.Net.Http.Json;
using BrameLor.Wpf.Models.TimeTracking;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Time tracking over HTTP (api/time-tracking). Entries carry their client ids, so a batch sent
/// again after a lost answer is stored once.
/// </summary>
public class TimeTrackingService : ITimeTrackingService
{
    /// <summary>The server's routes this client calls.</summary>
    public static class Routes
    {
        public const string BulkTimeLogs = "api/time-tracking/logs/bulk";
    }

    private readonly HttpClient _httpClient;

    public TimeTrackingService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task SubmitBulkTimeLogsAsync(List<TimeLogEntrySubmission> entries)
    {
        var response = await _httpClient.PostAsJsonAsync(Routes.BulkTimeLogs, new { Entries = entries });
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Сессия закрыта: записи времени остаются в очереди");
        response.EnsureSuccessStatusCode();
    }
}
