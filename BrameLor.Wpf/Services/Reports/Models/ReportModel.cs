namespace BrameLor.Wpf.Services.Reports.Models;

/// <summary>
/// UI модель отчета (данные сгенерированного отчета)
/// </summary>
public class ReportModel
{
    public Guid Id { get; set; }
    public Guid? TemplateId { get; set; }
    public string? TemplateName { get; set; }
    
    // Кто сгенерировал
    public long GeneratedBy { get; set; }
    public string GeneratedByName { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    
    // Параметры для воспроизведения
    public string? Parameters { get; set; } // JSON
    
    public string? FilePath { get; set; }
    
    // Статус генерации
    public string Status { get; set; } = "InProgress";
    public string? ErrorMessage { get; set; }
    
    // Данные отчета
    public object? Data { get; set; }
}
