namespace BrameLor.Domain.Entities;

/// <summary>
/// An editing lock on a file, kept alive by heartbeats; it expires TimeoutMinutes after the last one.
/// </summary>
public class FileLock
{
    public Guid Id { get; set; }

    public Guid FileId { get; set; }

    public long UserId { get; set; }

    public DateTime LockedAt { get; set; }

    public string MachineName { get; set; } = string.Empty;

    public DateTime LastHeartbeatAt { get; set; }

    public string? ApplicationName { get; set; }

    public int TimeoutMinutes { get; set; }

    public File File { get; set; } = null!;

    public User User { get; set; } = null!;

    public bool IsExpired() => DateTime.UtcNow > LastHeartbeatAt.AddMinutes(TimeoutMinutes);

    public void UpdateHeartbeat() => LastHeartbeatAt = DateTime.UtcNow;
}
