/*
 * Widget as read back for a dashboard: the create fields plus its Id and timestamps.
 */
namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// UI модель виджета с данными
/// </summary>
public class WidgetModel
{
    public Guid Id { get; set; }
    public Guid DashboardId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    /// <summary>
    /// Position stays nullable here, as in the create model.
    /// </summary>
    public string? Position { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
