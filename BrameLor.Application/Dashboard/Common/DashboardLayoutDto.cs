/*
 * Record holding the list of widgets that make up one dashboard layout.
 */
using System.Collections.Generic;

namespace BrameLor.Application.Dashboard.Common
{
    public record DashboardLayoutDto(List<WidgetDto> Widgets);
}
