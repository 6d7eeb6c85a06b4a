/*
 * A MediatR request that carries one widget's Guid; its handler must return a WidgetDataDto.
 */
using MediatR;
using BrameLor.Application.Reports.Common;

namespace BrameLor.Application.Reports.Queries.GetWidgetData;

public class GetWidgetDataQuery : IRequest<WidgetDataDto> {
    public Guid WidgetId { get; set; }

    public GetWidgetDataQuery(Guid widgetId) {
        WidgetId = widgetId;
    }
}
