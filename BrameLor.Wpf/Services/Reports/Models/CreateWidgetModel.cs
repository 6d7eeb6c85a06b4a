/*
 * Holds the input for adding a widget to a dashboard; Position may be null, unlike Type and
 * Config.
 */
namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Модель создания виджета
/// </summary>
public class CreateWidgetModel
{
    public Guid DashboardId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public string? Position { get; set; }
}
