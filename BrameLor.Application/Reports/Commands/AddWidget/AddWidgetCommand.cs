/*
 * MediatR request that carries the data for adding a widget to a dashboard and is answered with a
 * WidgetDto; only Position may be null.
 */
using MediatR;
using BrameLor.Application.Reports.Common;

namespace BrameLor.Application.Reports.Commands.AddWidget;

public class AddWidgetCommand : IRequest<WidgetDto>
{
    public Guid DashboardId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public string? Position { get; set; }
}
