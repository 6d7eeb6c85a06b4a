/*
 * Request shapes for sending a batch of time log entries in one call. Each entry names its task,
 * time span, activity level and how it was assigned, plus the screenshots taken during it,
 * referenced by storage path.
 */
namespace BrameLor.Application.TimeTracking.Common;

public class BulkTimeLogRequestDto
{
    public List<TimeLogEntrySubmissionDto> Entries { get; set; } = new();
}

public class TimeLogEntrySubmissionDto
{
    public Guid Id { get; set; }
    public Guid TaskId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int ActivityLevel { get; set; }
    public string? ActiveWindowTitle { get; set; }
    public string? SourceFileName { get; set; }
    public string? AssignmentMethod { get; set; }
    public string? AssignmentReason { get; set; }
    /// <summary>
    /// An entry that never sets this keeps 100.
    /// </summary>
    public int CreditedPercent { get; set; } = 100;
    public List<ScreenshotSubmissionDto> Screenshots { get; set; } = new();
}

public class ScreenshotSubmissionDto
{
    public Guid Id { get; set; }
    public string NasPath { get; set; } = string.Empty;
    public DateTime TakenAt { get; set; }
}
