using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Models.TimeTracking;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Runs time tracking while the app lives: samples the desktop every few seconds, and at the end of
/// each interval credits it to a task (<see cref="ITaskTimeAssignmentService"/>) and queues it for
/// the server, while <see cref="ITimeLogSyncService"/> sends the queue. Intervals without a signed-in
/// user or without any input are not recorded; time only counts for a task the user still works on.
/// </summary>
public sealed class TimeTrackingBackgroundService : BackgroundService
{
    private static readonly TimeSpan SamplePeriod = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan IntervalLength = TimeSpan.FromMinutes(5);

    private readonly IActivityTrackerService _activityTracker;
    private readonly ITaskTimeAssignmentService _assignmentService;
    private readonly IActiveTaskResolver _activeTaskResolver;
    private readonly IVfsFileActivityTracker _vfsTracker;
    private readonly ITimeLogSyncService _syncService;
    private readonly ISessionGate _sessionGate;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<TimeTrackingBackgroundService> _logger;

    public TimeTrackingBackgroundService(
        IActivityTrackerService activityTracker,
        ITaskTimeAssignmentService assignmentService,
        IActiveTaskResolver activeTaskResolver,
        IVfsFileActivityTracker vfsTracker,
        ITimeLogSyncService syncService,
        ISessionGate sessionGate,
        ICurrentUserService currentUser,
        ILogger<TimeTrackingBackgroundService> logger)
    {
        _activityTracker = activityTracker;
        _assignmentService = assignmentService;
        _activeTaskResolver = activeTaskResolver;
        _vfsTracker = vfsTracker;
        _syncService = syncService;
        _sessionGate = sessionGate;
        _currentUser = currentUser;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The sync loop stops only after the last interval is queued, so its final flush sends it.
        using var syncStop = new CancellationTokenSource();
        var syncLoop = Task.Run(() => _syncService.StartSyncLoopAsync(syncStop.Token), CancellationToken.None);
        _vfsTracker.BeginInterval(DateTime.UtcNow);

        try
        {
            using var timer = new PeriodicTimer(SamplePeriod);
            var intervalEndsAt = DateTime.UtcNow + IntervalLength;
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                _activityTracker.Sample();
                if (DateTime.UtcNow < intervalEndsAt)
                    continue;
                intervalEndsAt = DateTime.UtcNow + IntervalLength;
                await RecordIntervalAsync(_activityTracker.CompleteInterval(), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            await RecordIntervalAsync(_activityTracker.CompleteInterval(), CancellationToken.None);
            syncStop.Cancel();
            await syncLoop;
        }
    }

    private async Task RecordIntervalAsync(ActivityInterval interval, CancellationToken cancellationToken)
    {
        try
        {
            if (!_sessionGate.IsOpen || _currentUser.UserId is null || interval.ActivityLevel == 0)
                return;

            var assignment = await _assignmentService.ResolveForIntervalAsync(
                interval.WindowTitle, interval.Start, interval.End, cancellationToken);
            if (assignment.TaskId is { } taskId && !await IsActiveAsync(taskId))
            {
                assignment = new TaskTimeAssignment(null, 1, "Время не засчитано: задача не активна", false,
                    assignment.SourceFileName, TimeLogAssignmentMethod.None);
            }

            await _syncService.EnqueueTimeLogAsync(new TimeLogEntrySubmission
            {
                Id = Guid.NewGuid(),
                TaskId = assignment.TaskId ?? Guid.Empty,
                StartTime = interval.Start,
                EndTime = interval.End,
                ActivityLevel = interval.ActivityLevel,
                ActiveWindowTitle = interval.WindowTitle,
                SourceFileName = assignment.SourceFileName,
                AssignmentMethod = assignment.Method.ToString(),
                AssignmentReason = assignment.Reason,
                CreditedPercent = (int)Math.Round(assignment.CreditFactor * 100),
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Интервал учёта времени {Start}–{End} не записан", interval.Start, interval.End);
        }
        finally
        {
            _vfsTracker.BeginInterval(interval.End);
        }
    }

    /// <summary>Without an answer from the server (offline) the interval keeps its task.</summary>
    private async Task<bool> IsActiveAsync(Guid taskId)
    {
        try
        {
            return await _activeTaskResolver.IsTaskActiveAsync(taskId);
        }
        catch (HttpRequestException)
        {
            return true;
        }
    }
}
