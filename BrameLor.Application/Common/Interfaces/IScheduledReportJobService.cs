/*
 * Schedules and unschedules per-report cron jobs by scheduled report ID, and generates a report
 * for that ID.
 */
namespace BrameLor.Application.Common.Interfaces;

public interface IScheduledReportJobService
{
    Task ScheduleReportJobAsync(Guid scheduledReportId, string cronExpression, CancellationToken cancellationToken = default);
    Task RemoveScheduledReportJobAsync(Guid scheduledReportId, CancellationToken cancellationToken = default);
    Task GenerateScheduledReportAsync(Guid scheduledReportId);
}
