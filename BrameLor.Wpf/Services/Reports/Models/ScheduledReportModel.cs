/*
 * Report schedule as read from the API, plus the smaller model holding the fields that an update
 * sends.
 */
namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Модель запланированного отчета
/// </summary>
public class ScheduledReportModel
{
    public Guid Id { get; set; }
    public Guid ReportTemplateId { get; set; }
    public string ReportTemplateName { get; set; } = string.Empty;
    public string ScheduleCron { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a schedule with no recipients still gives a non-null array.
    /// </summary>
    public string[] Recipients { get; set; } = Array.Empty<string>();
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedAt, so a schedule may carry no last generation time.
    /// </summary>
    public DateTime? LastGeneratedAt { get; set; }
}

/// <summary>
/// Модель для обновления запланированного отчета
/// </summary>
public class UpdateScheduledReportModel
{
    public Guid Id { get; set; }
    public string ScheduleCron { get; set; } = string.Empty;
    public string[] Recipients { get; set; } = Array.Empty<string>();
    public bool IsActive { get; set; }
}
