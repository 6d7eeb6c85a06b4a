using BrameLor.Application.Reports.Common;
using MediatR;

namespace BrameLor.Application.Reports.Queries.GetUserDashboards;

/// <summary>
/// Запрос дашбордов пользователя
/// </summary>
public class GetUserDashboardsQuery : IRequest<List<DashboardDto>>
{
}
