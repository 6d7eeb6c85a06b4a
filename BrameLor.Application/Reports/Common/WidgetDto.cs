namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO виджета дашборда; Config holds JSON.
/// </summary>
public class WidgetDto
{
    public Guid Id { get; set; }
    public Guid DashboardId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public string? Position { get; set; }
    public DateTime CreatedAt { get; set; }
}
