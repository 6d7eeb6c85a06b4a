namespace BrameLor.Domain.Entities;

/// <summary>
/// A report template; Config holds its JSON configuration.
/// </summary>
public class ReportTemplate
{
    public Guid Id { get; set; }

    public long OwnerId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Config { get; set; } = string.Empty;

    public bool IsShared { get; set; }

    public DateTime CreatedAt { get; set; }

    public User Owner { get; set; } = null!;
}
