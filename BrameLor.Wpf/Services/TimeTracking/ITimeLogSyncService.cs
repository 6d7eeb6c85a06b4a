using BrameLor.Wpf.Models.TimeTracking;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Queues tracked intervals and sends them to the server in batches.
/// </summary>
public interface ITimeLogSyncService
{
    Task EnqueueTimeLogAsync(TimeLogEntrySubmission entry);
    Task StartSyncLoopAsync(CancellationToken cancellationToken);
}
