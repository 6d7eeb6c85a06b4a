namespace BrameLor.Domain.Entities;

/// <summary>
/// A span of tracked work time, with the task it was credited to and the screenshots taken in it.
/// </summary>
public class TimeLogEntry
{
    public Guid Id { get; set; }

    public Guid? TaskId { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public int ActivityLevel { get; set; }

    public long UserId { get; set; }

    public string? ActiveWindowTitle { get; set; }

    public string? SourceFileName { get; set; }

    public string AssignmentMethod { get; set; } = string.Empty;

    public string? AssignmentReason { get; set; }

    public int CreditedPercent { get; set; }

    public User User { get; set; } = null!;

    public Task? Task { get; set; }

    public ICollection<Screenshot> Screenshots { get; set; } = new List<Screenshot>();
}
