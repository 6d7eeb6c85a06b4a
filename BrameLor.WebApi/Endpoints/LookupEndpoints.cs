using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Tasks.Queries;
using BrameLor.Application.Users.Queries;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Endpoints;

/// <summary>The lists LookupService caches: task statuses, priorities and users.</summary>
public static class LookupEndpoints
{
    public static IEndpointRouteBuilder MapLookupEndpoints(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("api").RequireAuthorization();

        // No request of the Application lists the statuses: the table is read as TaskStatusDto.
        api.MapGet("lookups/task-statuses", async (IApplicationDbContext db, CancellationToken ct) =>
            Results.Ok(await db.TaskStatuses.AsNoTracking().OrderBy(s => s.Id).Select(s => new TaskStatusDto(s.Id, s.Name)).ToListAsync(ct)));

        api.MapGet("lookups/priorities", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetPrioritiesQuery(), ct)));

        api.MapGet("users", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUsersQuery(), ct)));

        return app;
    }
}
