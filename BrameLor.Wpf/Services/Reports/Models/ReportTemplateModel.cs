/*
 * Template model as read from the reports API, plus the narrower set of fields used when editing a
 * template.
 */
namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Модель шаблона отчета
/// </summary>
public class ReportTemplateModel
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    /// <summary>
    /// Owner fields are nullable, so a template may carry no owner at all.
    /// </summary>
    public long? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public bool IsShared { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Модель для обновления существующего шаблона отчета
/// </summary>
public class UpdateReportTemplateModel
{
    /// <summary>
    /// Id selects the template; the other three fields are its new values.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public bool IsShared { get; set; }
}
