using BrameLor.Application.Reports.Commands.AddWidget;
using BrameLor.Application.Reports.Commands.CreateDashboard;
using BrameLor.Application.Reports.Commands.DeleteDashboard;
using BrameLor.Application.Reports.Commands.DeleteWidget;
using BrameLor.Application.Reports.Commands.UpdateDashboard;
using BrameLor.Application.Reports.Commands.UpdateWidget;
using BrameLor.Application.Reports.Queries.GetDashboardById;
using BrameLor.Application.Reports.Queries.GetUserDashboards;
using BrameLor.Application.Reports.Queries.GetWidgetData;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Report dashboards and their widgets (api/dashboards; the home page's widgets are api/dashboard).
/// The client's userId and ownerId are not read: a dashboard belongs to the signed-in user.
/// </summary>
public static class ReportDashboardEndpoints
{
    /// <summary>
    /// A missing name becomes an empty string on both create and update.
    /// </summary>
    public record DashboardRequest(string? Name);

    /// <summary>
    /// Missing Type and Config become empty strings, while Position may stay null.
    /// </summary>
    public record WidgetRequest(string? Type, string? Config, string? Position);

    public static IEndpointRouteBuilder MapReportDashboardEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/dashboards").RequireAuthorization();

        group.MapGet("", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserDashboardsQuery(), ct)));

        group.MapGet("{dashboardId:guid}", async (Guid dashboardId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetDashboardByIdQuery(dashboardId), ct)));

        // Create answers with the command's result.
        group.MapPost("", async (DashboardRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new CreateDashboardCommand { Name = request.Name ?? string.Empty }, ct)));

        // The response is the dashboard read back after the update, so this costs a second request
        // to the mediator.
        group.MapPut("{dashboardId:guid}", async (Guid dashboardId, DashboardRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateDashboardCommand { Id = dashboardId, Name = request.Name ?? string.Empty }, ct);
            return Results.Ok(await sender.Send(new GetDashboardByIdQuery(dashboardId), ct));
        });

        group.MapDelete("{dashboardId:guid}", async (Guid dashboardId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteDashboardCommand(dashboardId), ct);
            return Results.NoContent();
        });

        group.MapPost("{dashboardId:guid}/widgets", async (Guid dashboardId, WidgetRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new AddWidgetCommand
            {
                DashboardId = dashboardId,
                Type = request.Type ?? string.Empty,
                Config = request.Config ?? string.Empty,
                Position = request.Position
            }, ct)));

        // The command replaces type, config and position as sent; the widget is read back from
        // its dashboard.
        group.MapPut("{dashboardId:guid}/widgets/{widgetId:guid}", async (Guid dashboardId, Guid widgetId, WidgetRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateWidgetCommand
            {
                Id = widgetId,
                Type = request.Type ?? string.Empty,
                Config = request.Config ?? string.Empty,
                Position = request.Position
            }, ct);
            // Only the widget id goes to the command. The route's dashboardId is used just for the
            // read-back, and a widget absent from that dashboard answers 404.
            var dashboard = await sender.Send(new GetDashboardByIdQuery(dashboardId), ct);
            var widget = dashboard.Widgets.FirstOrDefault(w => w.Id == widgetId);
            return widget == null ? Results.NotFound() : Results.Ok(widget);
        });

        // The dashboardId segment must be a guid to match, but only the widget id reaches the
        // command.
        group.MapDelete("{dashboardId:guid}/widgets/{widgetId:guid}", async (Guid widgetId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteWidgetCommand(widgetId), ct);
            return Results.NoContent();
        });

        // As with delete, only the widget id reaches the query.
        group.MapGet("{dashboardId:guid}/widgets/{widgetId:guid}/data", async (Guid widgetId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetWidgetDataQuery(widgetId), ct)));

        return app;
    }
}
