/*
 * MediatR request that holds only the new dashboard's name and is answered with a DashboardDto.
 */
using MediatR;
using BrameLor.Application.Reports.Common;

namespace BrameLor.Application.Reports.Commands.CreateDashboard;

public class CreateDashboardCommand : IRequest<DashboardDto>
{
    public string Name { get; set; } = string.Empty;
}
