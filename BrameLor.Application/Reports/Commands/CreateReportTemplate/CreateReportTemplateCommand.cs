using MediatR;
using BrameLor.Application.Reports.Common;

namespace BrameLor.Application.Reports.Commands.CreateReportTemplate;

/// <summary>
/// Input for a new report template. IsShared defaults to false.
/// </summary>
public class CreateReportTemplateCommand : IRequest<ReportTemplateDto>
{
    public string Name { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public bool IsShared { get; set; } = false;
}
