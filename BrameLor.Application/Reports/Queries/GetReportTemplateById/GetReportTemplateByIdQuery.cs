using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetReportTemplateById;

/// <summary>
/// Запрос на получение шаблона отчета по ID
/// </summary>
public class GetReportTemplateByIdQuery : IRequest<ReportTemplateDto>
{
    /// <summary>
    /// ID шаблона отчета
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="id">ID шаблона отчета</param>
    public GetReportTemplateByIdQuery(Guid id)
    {
        // The identifier is stored unchecked. The public setter lets the value change after
        // construction.
        Id = id;
    }
}
