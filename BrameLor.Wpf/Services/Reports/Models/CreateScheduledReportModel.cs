/*
 * Holds the input for creating a report schedule: which template to run, its cron expression,
 * recipients and whether it starts active.
 */
namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// Модель создания расписания отчета
/// </summary>
public class CreateScheduledReportModel
{
    public Guid ReportTemplateId { get; set; }
    public string ScheduleCron { get; set; } = string.Empty;
    public string[] Recipients { get; set; } = Array.Empty<string>();
    public bool IsActive { get; set; }
}
