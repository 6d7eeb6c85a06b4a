/*
 * MediatR request that carries the id of the scheduled report to delete; its handler answers with
 * Unit.
 */
using MediatR;

namespace BrameLor.Application.Reports.Commands.DeleteScheduledReport;

public class DeleteScheduledReportCommand : IRequest<Unit>
{
    public Guid Id { get; set; }

    public DeleteScheduledReportCommand(Guid id)
    {
        Id = id;
    }
}
