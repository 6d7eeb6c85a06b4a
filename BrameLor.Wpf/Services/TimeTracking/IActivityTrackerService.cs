namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Watches the user's desktop: which window is in front and whether the user is at the keyboard
/// or mouse, sample by sample, summed up per tracking interval.
/// </summary>
public interface IActivityTrackerService
{
    /// <summary>Takes one sample: the foreground window's title and whether input came since the previous sample.</summary>
    void Sample();

    /// <summary>Ends the current interval and starts the next one.</summary>
    ActivityInterval CompleteInterval();
}

/// <summary>
/// One tracking interval: the share of samples with user input (0–100) and the title of the window
/// the user worked in most (null when no sample saw one).
/// </summary>
public sealed record ActivityInterval(DateTime Start, DateTime End, int ActivityLevel, string? WindowTitle);
