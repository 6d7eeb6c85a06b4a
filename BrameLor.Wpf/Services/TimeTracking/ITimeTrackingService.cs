using BrameLor.Wpf.Models.TimeTracking;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// The server side of time tracking: tracked intervals are sent to it in batches.
/// </summary>
public interface ITimeTrackingService
{
    /// <summary>Throws UnauthorizedAccessException when the server refuses the session, HttpRequestException on other failures.</summary>
    Task SubmitBulkTimeLogsAsync(List<TimeLogEntrySubmission> entries);
}
