namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Модель создания шаблона отчета
/// </summary>
public class CreateReportTemplateModel
{
    /// <summary>
    /// Defaults to empty rather than null, so the serialized body always has a string.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public bool IsShared { get; set; }
}
