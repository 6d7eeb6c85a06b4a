namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO дашборда с виджетами.
/// </summary>
public class DashboardDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long OwnerId { get; set; }
    public string OwnerName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a dashboard without widgets maps to an empty list rather than
    /// null.
    /// </summary>
    public List<WidgetDto> Widgets { get; set; } = new();
}
