/*
 * Flattened view of one time log entry with its user, task, project and screenshots, as filled by
 * MapToDto in the time report handler.
 */
using BrameLor.Domain.ValueObjects;

namespace BrameLor.Application.TimeTracking.Common;

public class TimeLogEntryDto
{
    public Guid Id { get; set; }
    public long UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public Guid? TaskId { get; set; }
    public string? TaskTitle { get; set; }
    public string? TaskReadableId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int ActivityLevel { get; set; }
    public string? ActiveWindowTitle { get; set; }
    public string? SourceFileName { get; set; }
    public string? AssignmentMethod { get; set; }
    public string? AssignmentReason { get; set; }
    /// <summary>
    /// The report handler copies this through unchanged; its hour totals use raw durations.
    /// </summary>
    public int CreditedPercent { get; set; }
    public Guid? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    /// <summary>
    /// True only when the entry has a task id and its loaded task carries a project id.
    /// </summary>
    public bool IsCreditedToProject { get; set; }
    public List<ScreenshotDto> Screenshots { get; set; } = new();
}
