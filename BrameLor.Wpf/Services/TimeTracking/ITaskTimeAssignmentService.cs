namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Decides which task a tracked interval is credited to.
/// </summary>
public interface ITaskTimeAssignmentService
{
    Task<TaskTimeAssignment> ResolveForIntervalAsync(
        string? windowTitle,
        DateTime intervalStart,
        DateTime intervalEnd,
        CancellationToken cancellationToken = default);
}
