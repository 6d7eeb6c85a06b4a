namespace BrameLor.Domain.Entities;

/// <summary>
/// A report template generated on a cron schedule for its recipients.
/// </summary>
public class ScheduledReport
{
    public Guid Id { get; set; }

    public Guid ReportTemplateId { get; set; }

    public string ScheduleCron { get; set; } = string.Empty;

    public string[] Recipients { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? LastGeneratedAt { get; set; }

    public ReportTemplate ReportTemplate { get; set; } = null!;
}
