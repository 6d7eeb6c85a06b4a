/*
 * Deserialized from a widget's stored JSON config, and every setting is optional and may be null.
 */
namespace BrameLor.Application.Reports.Queries.GetWidgetData;

/// <summary>
/// Конфигурация виджета
/// </summary>
public class WidgetConfig
{
    public string? Title { get; set; }
    public string? DataSource { get; set; }
    public string? Metric { get; set; }
    public string? GroupBy { get; set; }
    public string? Period { get; set; }
}
