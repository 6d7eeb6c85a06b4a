namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// How a tracked interval was tied to a task.
/// </summary>
public enum TimeLogAssignmentMethod
{
    None,
    VfsTaskFile,
    VfsProject,
    WindowTitleTaskFile,
    WindowTitleProject,
    WeakAssociation50,
    Fallback50,
}

/// <summary>
/// The task a tracked interval is credited to (none when TaskId is null), the share credited, why,
/// and whether a file confirmed it.
/// </summary>
public sealed record TaskTimeAssignment(
    Guid? TaskId,
    double CreditFactor,
    string Reason,
    bool IsConfirmed,
    string? SourceFileName,
    TimeLogAssignmentMethod Method);
