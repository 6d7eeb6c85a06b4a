/*
 * Screenshot metadata sent to clients, tying a stored file path to its time log entry.
 */
namespace BrameLor.Application.TimeTracking.Common;

/// <summary>
/// DTO скриншота
/// </summary>
public class ScreenshotDto
{
    public Guid Id { get; set; }
    public Guid TimeLogEntryId { get; set; }
    public string NasPath { get; set; } = string.Empty;
    public DateTime TakenAt { get; set; }
}
