namespace BrameLor.Application.Reports.Common;

/// <summary>
/// DTO отчета
/// </summary>
public class ReportDto
{
    /// <summary>
    /// Идентификатор отчета
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Идентификатор шаблона отчета
    /// </summary>
    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Название шаблона отчета
    /// </summary>
    public string? TemplateName { get; set; }

    /// <summary>
    /// Пользователь, который создал отчет
    /// </summary>
    public long GeneratedBy { get; set; }

    /// <summary>
    /// Имя пользователя, который создал отчет
    /// </summary>
    public string GeneratedByName { get; set; } = string.Empty;

    /// <summary>
    /// Дата создания отчета
    /// </summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Статус отчета
    /// </summary>
    public string Status { get; set; } = "Completed";

    /// <summary>
    /// Параметры, с которыми был сформирован отчет
    /// </summary>
    public string? Parameters { get; set; }

    /// <summary>
    /// Путь к файлу отчета в хранилище
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Сообщение об ошибке, если формирование не удалось
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Данные отчета (для предоставления напрямую в ответе API)
    /// </summary>
    public object? Data { get; set; }
}
