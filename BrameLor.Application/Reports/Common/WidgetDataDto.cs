using System.Text.Json.Serialization;

namespace BrameLor.Application.Reports.Common;

/// <summary>
/// Данные виджета.
/// </summary>
public class WidgetDataDto
{
    public Guid WidgetId { get; set; }
    public string Type { get; set; } = string.Empty;
    public object Data { get; set; } = new();
    /// <summary>
    /// Serialized under the JSON key "updatedAt", not the property name.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTime LastUpdated { get; set; }
}
