using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Commands.CreateScheduledReport;
using BrameLor.Application.Reports.Commands.DeleteScheduledReport;
using BrameLor.Application.Reports.Commands.UpdateScheduledReport;
using BrameLor.Application.Reports.Common;
using BrameLor.Application.Reports.Queries.GetScheduledReportById;
using BrameLor.Application.Reports.Queries.GetScheduledReports;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Services;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Scheduled reports (api/scheduled-reports; the client updates at api/scheduledreports/{id}).
/// A cron Hangfire would not take is refused before it is stored. After each change the report's
/// Hangfire job follows it: an active schedule has a job on its cron, an inactive or deleted one
/// has none.
/// </summary>
public static class ScheduledReportEndpoints
{
    public record CreateRequest(Guid TemplateId, string? CronExpression, Dictionary<string, object>? Parameters, string? Recipients);

    /// <summary>
    /// Unlike CreateRequest, recipients arrive here already as an array.
    /// </summary>
    public record UpdateRequest(string? ScheduleCron, string[]? Recipients, bool IsActive);

    public static IEndpointRouteBuilder MapScheduledReportEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/scheduled-reports").RequireAuthorization();

        group.MapGet("", async (bool? onlyActive, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetScheduledReportsQuery { OnlyActive = onlyActive }, ct)));

        group.MapGet("{scheduleId:guid}", async (Guid scheduleId, ISender sender, CancellationToken ct) =>
            Results.Ok(await GetAsync(sender, scheduleId, ct)));

        // The client sends its recipients as one string of addresses; its parameters have no place
        // in a schedule and are not read.
        group.MapPost("", async (CreateRequest request, ISender sender, IScheduledReportJobService jobs, CancellationToken ct) =>
        {
            ScheduledReportJobService.ValidateCron(request.CronExpression);
            var scheduled = await sender.Send(new CreateScheduledReportCommand
            {
                ReportTemplateId = request.TemplateId,
                ScheduleCron = request.CronExpression ?? string.Empty,
                Recipients = (request.Recipients ?? string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            }, ct);
            await FollowAsync(jobs, scheduled, ct);
            return Results.Ok(scheduled);
        });

        // This is mapped on app rather than the group, because the client's path has no hyphen. It
        // therefore needs its own RequireAuthorization.
        app.MapPut("api/scheduledreports/{scheduleId:guid}", async (Guid scheduleId, UpdateRequest request, ISender sender, IScheduledReportJobService jobs, CancellationToken ct) =>
        {
            ScheduledReportJobService.ValidateCron(request.ScheduleCron);
            await sender.Send(new UpdateScheduledReportCommand
            {
                Id = scheduleId,
                ScheduleCron = request.ScheduleCron ?? string.Empty,
                Recipients = request.Recipients ?? [],
                IsActive = request.IsActive
            }, ct);
            // The schedule is read back so the Hangfire job follows what was stored, not what the
            // request said.
            var scheduled = await GetAsync(sender, scheduleId, ct);
            await FollowAsync(jobs, scheduled, ct);
            return Results.Ok(scheduled);
        }).RequireAuthorization();

        group.MapDelete("{scheduleId:guid}", async (Guid scheduleId, ISender sender, IScheduledReportJobService jobs, CancellationToken ct) =>
        {
            await sender.Send(new DeleteScheduledReportCommand(scheduleId), ct);
            // The job is removed only after the delete command succeeds. If the command throws,
            // the job is left as it was.
            await jobs.RemoveScheduledReportJobAsync(scheduleId, ct);
            return Results.NoContent();
        });

        // Only the flag changes: the cron and recipients are sent back as they are.
        group.MapPatch("{scheduleId:guid}/toggle", async (Guid scheduleId, bool isActive, ISender sender, IScheduledReportJobService jobs, CancellationToken ct) =>
        {
            // A missing schedule answers 404 here, before any update is sent.
            var current = await GetAsync(sender, scheduleId, ct);
            await sender.Send(new UpdateScheduledReportCommand
            {
                Id = scheduleId,
                ScheduleCron = current.ScheduleCron,
                Recipients = current.Recipients,
                IsActive = isActive
            }, ct);
            var scheduled = await GetAsync(sender, scheduleId, ct);
            await FollowAsync(jobs, scheduled, ct);
            return Results.Ok(scheduled);
        });

        return app;
    }

    /// <summary>
    /// A null result from the query becomes a NotFoundException, so callers never see null.
    /// </summary>
    private static async Task<ScheduledReportDto> GetAsync(ISender sender, Guid id, CancellationToken ct) =>
        await sender.Send(new GetScheduledReportByIdQuery(id), ct) ?? throw new NotFoundException(nameof(ScheduledReport), id);

    /// <summary>
    /// Active and inactive each map to exactly one job call, so repeating a change leads to the
    /// same end state.
    /// </summary>
    private static Task FollowAsync(IScheduledReportJobService jobs, ScheduledReportDto scheduled, CancellationToken ct) =>
        scheduled.IsActive
            ? jobs.ScheduleReportJobAsync(scheduled.Id, scheduled.ScheduleCron, ct)
            : jobs.RemoveScheduledReportJobAsync(scheduled.Id, ct);
}
