using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Commands.GenerateReport;

/// <summary>
/// Команда генерации отчета по шаблону с параметрами.
/// </summary>
public class GenerateReportCommand : IRequest<ReportDto>
{
    public Guid TemplateId { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = new();
}
