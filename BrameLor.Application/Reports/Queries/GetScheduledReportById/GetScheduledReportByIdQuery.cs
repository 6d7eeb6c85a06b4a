using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetScheduledReportById;

/// <summary>
/// Запрос на получение запланированного отчета по ID
/// </summary>
public class GetScheduledReportByIdQuery : IRequest<ScheduledReportDto>
{
    /// <summary>
    /// ID запланированного отчета
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="id">ID запланированного отчета</param>
    public GetScheduledReportByIdQuery(Guid id)
    {
        // The identifier is stored unchecked. The public setter allows reassignment after
        // construction, as in the other by-id queries.
        Id = id;
    }
}
