using MediatR;

namespace BrameLor.Application.Reports.Commands.UpdateReportTemplate;

/// <summary>
/// Команда обновления шаблона отчета.
/// </summary>
public class UpdateReportTemplateCommand : IRequest<Unit>
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Read as ReportConfig JSON at generation time.
    /// </summary>
    public string Config { get; set; } = string.Empty;
    public bool IsShared { get; set; }
}
