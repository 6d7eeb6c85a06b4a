using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetDashboardById;

/// <summary>
/// Запрос на получение дашборда по ID
/// </summary>
public class GetDashboardByIdQuery : IRequest<DashboardDto>
{
    /// <summary>
    /// ID дашборда
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="id">ID дашборда</param>
    public GetDashboardByIdQuery(Guid id)
    {
        // The identifier is stored unchecked. The setter stays public, so the value can be
        // replaced after construction.
        Id = id;
    }
}
