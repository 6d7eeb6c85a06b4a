namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO шаблона отчета; Config holds JSON, OwnerName is null when the owner is not loaded.
/// </summary>
public class ReportTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public long? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public bool IsShared { get; set; }
    public DateTime CreatedAt { get; set; }
}
