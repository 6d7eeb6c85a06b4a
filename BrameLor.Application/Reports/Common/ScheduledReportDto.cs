namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO запланированного отчета
/// </summary>
public class ScheduledReportDto
{
    /// <summary>
    /// Идентификатор запланированного отчета
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Идентификатор шаблона отчета
    /// </summary>
    public Guid ReportTemplateId { get; set; }

    /// <summary>
    /// Название шаблона отчета
    /// </summary>
    public string ReportTemplateName { get; set; } = string.Empty;

    /// <summary>
    /// CRON-выражение для расписания
    /// </summary>
    public string ScheduleCron { get; set; } = string.Empty;

    /// <summary>
    /// Получатели отчета
    /// </summary>
    public string[] Recipients { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Активно ли расписание
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Дата последнего выполнения
    /// </summary>
    public DateTime? LastGeneratedAt { get; set; }
}
