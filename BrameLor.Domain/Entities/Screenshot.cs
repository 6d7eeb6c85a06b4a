namespace BrameLor.Domain.Entities;

/// <summary>
/// A screenshot taken during a time log entry.
/// </summary>
public class Screenshot
{
    public Guid Id { get; set; }

    public Guid TimeLogEntryId { get; set; }

    public string NasPath { get; set; } = string.Empty;

    public DateTime TakenAt { get; set; }

    public TimeLogEntry TimeLogEntry { get; set; } = null!;
}
