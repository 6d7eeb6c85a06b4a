/*
 * MediatR request that carries the id of the dashboard to delete; its handler answers with Unit.
 */
using MediatR;

namespace BrameLor.Application.Reports.Commands.DeleteDashboard;

public class DeleteDashboardCommand : IRequest<Unit>
{
    public Guid Id { get; set; }

    public DeleteDashboardCommand(Guid id)
    {
        Id = id;
    }
}
