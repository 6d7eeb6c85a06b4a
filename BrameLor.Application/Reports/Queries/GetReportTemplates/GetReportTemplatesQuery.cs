using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetReportTemplates;

/// <summary>
/// Запрос на получение списка шаблонов отчетов
/// </summary>
public class GetReportTemplatesQuery : IRequest<List<ReportTemplateDto>>
{
    /// <summary>
    /// Фильтр: только общие шаблоны
    /// </summary>
    public bool? OnlyShared { get; set; }
}
