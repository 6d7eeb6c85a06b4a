using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetReportHistory;

/// <summary>
/// Запрос на получение истории отчетов
/// </summary>
public class GetReportHistoryQuery : IRequest<List<ReportDto>>
{
    /// <summary>
    /// Фильтр: ID шаблона отчета (опционально)
    /// </summary>
    public Guid? TemplateId { get; set; }

    /// <summary>
    /// Фильтр: дата с (опционально)
    /// </summary>
    public DateTime? FromDate { get; set; }

    /// <summary>
    /// Фильтр: дата по (опционально)
    /// </summary>
    public DateTime? ToDate { get; set; }

    /// <summary>
    /// Количество записей для возврата (по умолчанию 50)
    /// </summary>
    public int Limit { get; set; } = 50;
}
