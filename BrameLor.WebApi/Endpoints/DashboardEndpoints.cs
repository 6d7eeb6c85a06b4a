using BrameLor.Application.Dashboard.Queries;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// The home dashboard (MainDashboardService): layout, statistics and the widgets; and one project's
/// dashboard figures, which no client calls yet.
/// </summary>
public static class DashboardEndpoints
{
    public static IEndpointRouteBuilder MapDashboardEndpoints(this IEndpointRouteBuilder app)
    {
        var dashboard = app.MapGroup("api/dashboard").RequireAuthorization();

        dashboard.MapGet("layout", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetDashboardLayoutQuery(), ct)));

        dashboard.MapGet("statistics", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectsStatisticsQuery(), ct)));

        // Omitted counts default to 5 recent projects, 10 tasks and 10 activity entries.
        dashboard.MapGet("widgets/recent-projects", async (int? count, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetRecentProjectsWidgetQuery(count ?? 5), ct)));

        dashboard.MapGet("widgets/task-list", async (int? count, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTaskListWidgetQuery(count ?? 10), ct)));

        dashboard.MapGet("widgets/activity-stream", async (int? count, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetActivityStreamQuery(count ?? 10), ct)));

        // Per-project figures sit under api/dashboard/projects/{projectId} and inherit the group's
        // authorization.
        var project = dashboard.MapGroup("projects/{projectId:guid}");

        project.MapGet("overview", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectOverviewQuery(projectId), ct)));

        project.MapGet("tasks-summary", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTasksSummaryQuery(projectId), ct)));

        project.MapGet("task-list", async (Guid projectId, int? count, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTaskListQuery(projectId, count ?? 10), ct)));

        project.MapGet("team-members", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTeamMembersQuery(projectId), ct)));

        // The timeline defaults to 20 entries. The project's task list defaults to 10.
        project.MapGet("timeline", async (Guid projectId, int? count, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTimelineQuery(projectId, count ?? 20), ct)));

        return app;
    }
}
