using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetScheduledReports;

/// <summary>
/// Запрос на получение списка запланированных отчетов
/// </summary>
public class GetScheduledReportsQuery : IRequest<List<ScheduledReportDto>>
{
    /// <summary>
    /// Фильтр: только активные отчеты
    /// </summary>
    public bool? OnlyActive { get; set; }
}
