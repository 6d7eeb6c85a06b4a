namespace BrameLor.Domain.Entities;

/// <summary>
/// A report generated from a template; Parameters holds JSON, Status is "InProgress", "Completed" or "Failed".
/// </summary>
public class Report
{
    public Guid Id { get; set; }

    public Guid? TemplateId { get; set; }

    public long GeneratedBy { get; set; }

    public DateTime GeneratedAt { get; set; }

    public string Parameters { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string? FilePath { get; set; }

    public string? ErrorMessage { get; set; }

    public ReportTemplate? Template { get; set; }

    public User GeneratedByUser { get; set; } = null!;
}
