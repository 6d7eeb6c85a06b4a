using BrameLor.Application.Admin.Commands;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Commands;
using BrameLor.Application.Projects.Commands.UnarchiveProject;
using BrameLor.Application.Projects.Queries;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>Projects and their members, as ProjectService and ProjectMemberService call them.</summary>
public static class ProjectEndpoints
{
    /// <summary>The client leaves the manager out; the creating user then leads the project.</summary>
    public record CreateProjectRequest(string Name, string? Description, long? ManagerId);

    /// <summary>
    /// Both fields are optional, and nulls are passed to UpdateProjectCommand as sent.
    /// </summary>
    public record UpdateProjectRequest(string? Name, string? Description);

    /// <summary>
    /// A member carries both a role name and a role id, and both go to the command.
    /// </summary>
    public record MemberRequest(long UserId, string Role, int RoleId);

    public record RemoveMemberRequest(long UserId);

    public static IEndpointRouteBuilder MapProjectEndpoints(this IEndpointRouteBuilder app)
    {
        var projects = app.MapGroup("api/projects").RequireAuthorization();

        projects.MapGet("", async (bool? isArchived, string? name, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectsQuery(name, isArchived), ct)));

        // The literal "timeline" cannot collide with a project route, because {projectId:guid}
        // matches only guids.
        projects.MapGet("timeline", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectsTimelineQuery(), ct)));

        // The manager falls back to the signed-in user, then to 0 when the caller has no user id.
        projects.MapPost("", async (CreateProjectRequest request, ICurrentUserService currentUser, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new CreateProjectCommand(request.Name, request.Description!, request.ManagerId ?? currentUser.UserId ?? 0), ct)));

        // Every route below is api/projects/{projectId}/…, inheriting the sign-in requirement.
        var project = projects.MapGroup("{projectId:guid}");

        project.MapGet("", async (Guid projectId, ISender sender, CancellationToken ct) =>
            await sender.Send(new GetProjectByIdQuery(projectId), ct) is { } found ? Results.Ok(found) : Results.NotFound());

        project.MapPut("", async (Guid projectId, UpdateProjectRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateProjectCommand(projectId, request.Name, request.Description), ct);
            return Results.NoContent();
        });

        project.MapDelete("", async (Guid projectId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteProjectCommand(projectId), ct);
            return Results.NoContent();
        });

        project.MapGet("summary", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectSummaryQuery(projectId), ct)));

        // Archiving is an administrative request (ArchiveProjectCommand stands under Admin), as is
        // its reverse: system administrators and directors only, as in the administration area.
        project.MapPost("archive", async (Guid projectId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new ArchiveProjectCommand { ProjectId = projectId }, ct);
            return Results.NoContent();
        }).RequireAuthorization(policy => policy.RequireRole(SystemRoles.Admin, SystemRoles.Director));

        project.MapPost("unarchive", async (Guid projectId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UnarchiveProjectCommand { ProjectId = projectId }, ct);
            return Results.NoContent();
        }).RequireAuthorization(policy => policy.RequireRole(SystemRoles.Admin, SystemRoles.Director));

        // Members: the body carries the user; the project is the route's.
        project.MapGet("members", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectMembersQuery(projectId), ct)));

        project.MapGet("members/roles", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetProjectAssignableRolesQuery(projectId), ct)));

        // Add and update take the same body. Each requires the user, role name and role id.
        project.MapPost("members", async (Guid projectId, MemberRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new AddProjectMemberCommand(projectId, request.UserId, request.Role, request.RoleId), ct);
            return Results.NoContent();
        });

        project.MapPut("members", async (Guid projectId, MemberRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateProjectMemberRoleCommand(projectId, request.UserId, request.Role, request.RoleId), ct);
            return Results.NoContent();
        });

        // FromBody is needed here because minimal APIs do not infer a body parameter for DELETE.
        project.MapDelete("members", async (Guid projectId, [Microsoft.AspNetCore.Mvc.FromBody] RemoveMemberRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new RemoveProjectMemberCommand(projectId, request.UserId), ct);
            return Results.NoContent();
        });

        return app;
    }
}
