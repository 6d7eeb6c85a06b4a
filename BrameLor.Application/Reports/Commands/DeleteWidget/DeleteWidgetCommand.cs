/*
 * MediatR request carrying only the Id of the widget to delete.
 */
using MediatR;

namespace BrameLor.Application.Reports.Commands.DeleteWidget;

public class DeleteWidgetCommand : IRequest<Unit>
{
    public Guid Id { get; set; }

    public DeleteWidgetCommand(Guid id)
    {
        Id = id;
    }
}
