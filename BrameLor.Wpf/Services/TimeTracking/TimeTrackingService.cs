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
    private readonly HttpClient _httpClient;

    public TimeTrackingService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task SubmitBulkTimeLogsAsync(List<TimeLogEntrySubmission> entries)
    {
        var response = await _httpClient.PostAsJsonAsync("api/time-tracking/logs/bulk", new { Entries = entries });
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Сессия закрыта: записи времени остаются в очереди");
        response.EnsureSuccessStatusCode();
    }
}
