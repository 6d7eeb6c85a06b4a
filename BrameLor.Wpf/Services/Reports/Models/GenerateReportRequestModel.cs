namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Модель запроса на генерацию отчета
/// </summary>
public class GenerateReportRequestModel
{
    public Guid? TemplateId { get; set; }
    public long GeneratedBy { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, but it can still be set to null explicitly.
    /// </summary>
    public Dictionary<string, object>? Parameters { get; set; } = new();
    public string? ExportFormat { get; set; }
}
