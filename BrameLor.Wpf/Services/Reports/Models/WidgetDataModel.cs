namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Данные для отображения виджета
/// </summary>
public class WidgetDataModel
{
    public Guid WidgetId { get; set; }
    /// <summary>
    /// Defaults to a plain object, so Data is never null on a new instance.
    /// </summary>
    public object Data { get; set; } = new();
    public DateTime UpdatedAt { get; set; }
}
