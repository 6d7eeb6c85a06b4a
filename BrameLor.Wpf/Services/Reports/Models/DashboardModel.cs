/*
 * Dashboard as shown in the UI, with owner details, timestamps and the list of its widgets.
 */
namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// UI модель дашборда с виджетами
/// </summary>
public class DashboardModel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long OwnerId { get; set; }
    public string OwnerName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedAt, so a dashboard can carry no update time.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
    
    // Виджеты дашборда
    public List<WidgetModel> Widgets { get; set; } = new();
}
