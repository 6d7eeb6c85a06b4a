/*
 * MediatR request that carries the id of the report template to delete; its handler answers with
 * Unit.
 */
using MediatR;

namespace BrameLor.Application.Reports.Commands.DeleteReportTemplate;

public class DeleteReportTemplateCommand : IRequest<Unit>
{
    public Guid Id { get; set; }

    public DeleteReportTemplateCommand(Guid id)
    {
        Id = id;
    }
}
