namespace BrameLor.Domain.Entities;

/// <summary>
/// A widget on a dashboard; Config holds JSON and Position its place.
/// </summary>
public class Widget
{
    public Guid Id { get; set; }

    public Guid DashboardId { get; set; }

    public string Type { get; set; } = string.Empty;

    public string Config { get; set; } = string.Empty;

    public string? Position { get; set; }

    public DateTime CreatedAt { get; set; }

    public Dashboard Dashboard { get; set; } = null!;
}
