using BrameLor.Application.Admin.Commands;
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Admin.Queries;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.Settings.Commands.UpdateGlobalSettings;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Administration: users, roles, user groups, global settings, the audit log, the system dashboard
/// and file locks. The handlers tell an administrator from a director where it matters (who may
/// change an Админ or a Директор) and rely on the route to let only those two roles in.
/// </summary>
public static class AdminEndpoints
{
    /// <summary>
    /// Request bodies for routes whose ids come from the path.
    /// </summary>
    public record RoleIdsRequest(List<int> RoleIds);
    public record DisplayNameRequest(string FullName, string? Email);
    public record PasswordRequest(string NewPassword);
    public record RoleRequest(string Name, List<string>? Permissions);
    public record GroupRequest(string Name, string? Description);
    public record GroupMemberRequest(long UserId);
    public record GroupProjectRequest(Guid ProjectId, int RoleId);
    public record GroupTaskRequest(Guid TaskId);

    public static IEndpointRouteBuilder MapAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits this policy: only callers in the Admin or Director role get
        // through.
        var admin = app.MapGroup("api/admin")
            .RequireAuthorization(policy => policy.RequireRole(SystemRoles.Admin, SystemRoles.Director));

        // Users
        var users = admin.MapGroup("users");
        // The new user's id is wrapped as {id} rather than returned bare, as is every create on
        // this group.
        users.MapPost("", async (CreateLocalUserDto user, ISender sender, CancellationToken ct) =>
            Results.Ok(new { id = await sender.Send(new CreateLocalUserCommand { User = user }, ct) }));
        users.MapPost("ad", async (RegisterAdUserDto user, ISender sender, CancellationToken ct) =>
            Results.Ok(new { id = await sender.Send(new RegisterAdUserCommand { User = user }, ct) }));
        users.MapGet("{userId:long}", async (long userId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserWithRolesQuery { UserId = userId }, ct)));
        users.MapGet("{userId:long}/groups", async (long userId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserGroupsByUserQuery { UserId = userId }, ct)));
        // Block and unblock are POSTs with no body and answer 204.
        users.MapPost("{userId:long}/block", async (long userId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new BlockUserCommand { UserId = userId }, ct);
            return Results.NoContent();
        });
        users.MapPost("{userId:long}/unblock", async (long userId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UnblockUserCommand { UserId = userId }, ct);
            return Results.NoContent();
        });
        users.MapPut("{userId:long}/roles", async (long userId, RoleIdsRequest request, ISender sender, CancellationToken ct) =>
        {
            // A body without RoleIds is sent as an empty list, not null. What an empty list does
            // is up to the command.
            await sender.Send(new AssignRolesToUserCommand { UserId = userId, RoleIds = request.RoleIds ?? new() }, ct);
            return Results.NoContent();
        });
        users.MapPut("{userId:long}/display-name", async (long userId, DisplayNameRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateUserDisplayNameCommand { UserId = userId, FullName = request.FullName, Email = request.Email }, ct);
            return Results.NoContent();
        });
        users.MapPut("{userId:long}/password", async (long userId, PasswordRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new SetLocalUserPasswordCommand { UserId = userId, NewPassword = request.NewPassword }, ct);
            return Results.NoContent();
        });

        // Roles
        var roles = admin.MapGroup("roles");
        roles.MapGet("", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new GetAllRolesQuery(), ct)));
        // The command is bound straight from the request body, with no separate request record.
        roles.MapPost("", async (CreateRoleCommand command, ISender sender, CancellationToken ct) =>
            Results.Ok(new { id = await sender.Send(command, ct) }));
        roles.MapPut("{roleId:int}", async (int roleId, RoleRequest request, ISender sender, CancellationToken ct) =>
        {
            // A missing name is sent as an empty string and missing permissions as an empty list.
            // Any checks on them are the command's.
            await sender.Send(new UpdateRoleCommand { RoleId = roleId, Name = request.Name ?? string.Empty, Permissions = request.Permissions ?? new() }, ct);
            return Results.NoContent();
        });
        roles.MapDelete("{roleId:int}", async (int roleId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteRoleCommand { RoleId = roleId }, ct);
            return Results.NoContent();
        });

        // User groups, their members, projects and tasks
        var groups = admin.MapGroup("groups");
        groups.MapGet("", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new GetAllUserGroupsQuery(), ct)));
        groups.MapGet("{groupId:guid}", async (Guid groupId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserGroupWithMembersQuery { GroupId = groupId }, ct)));
        groups.MapPost("", async (GroupRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(new { id = await sender.Send(new CreateUserGroupCommand { Name = request.Name, Description = request.Description }, ct) }));
        groups.MapPut("{groupId:guid}", async (Guid groupId, GroupRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateUserGroupCommand { Id = groupId, Name = request.Name, Description = request.Description }, ct);
            return Results.NoContent();
        });
        groups.MapDelete("{groupId:guid}", async (Guid groupId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteUserGroupCommand { Id = groupId }, ct);
            return Results.NoContent();
        });
        groups.MapPost("{groupId:guid}/members", async (Guid groupId, GroupMemberRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new AddUserToGroupCommand { GroupId = groupId, UserId = request.UserId }, ct);
            return Results.NoContent();
        });
        groups.MapDelete("{groupId:guid}/members/{userId:long}", async (Guid groupId, long userId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new RemoveUserFromGroupCommand { GroupId = groupId, UserId = userId }, ct);
            return Results.NoContent();
        });
        groups.MapPost("{groupId:guid}/projects", async (Guid groupId, GroupProjectRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new AssignGroupToProjectCommand { GroupId = groupId, ProjectId = request.ProjectId, RoleId = request.RoleId }, ct);
            return Results.NoContent();
        });
        groups.MapDelete("{groupId:guid}/projects/{projectId:guid}", async (Guid groupId, Guid projectId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new RemoveGroupFromProjectCommand { GroupId = groupId, ProjectId = projectId }, ct);
            return Results.NoContent();
        });
        groups.MapPost("{groupId:guid}/tasks", async (Guid groupId, GroupTaskRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new AssignGroupToTaskCommand { GroupId = groupId, TaskId = request.TaskId }, ct);
            return Results.NoContent();
        });
        groups.MapDelete("{groupId:guid}/tasks/{taskId:guid}", async (Guid groupId, Guid taskId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new RemoveGroupFromTaskCommand { GroupId = groupId, TaskId = taskId }, ct);
            return Results.NoContent();
        });

        // Global settings, audit log, system dashboard
        admin.MapGet("settings", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new GetGlobalSettingsQuery(), ct)));
        admin.MapPut("settings", async (UpdateGlobalSettingsCommand command, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(command, ct);
            return Results.NoContent();
        });
        // Paging defaults to page 1 with 50 rows. The filters are passed through as given, null
        // when absent.
        admin.MapGet("audit-logs", async (int? page, int? pageSize, long? userId, string? action, string? entityType, DateTime? from, DateTime? to,
            ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetAuditLogsQuery
            {
                Page = page ?? 1,
                PageSize = pageSize ?? 50,
                UserId = userId,
                Action = action,
                EntityType = entityType,
                From = from,
                To = to
            }, ct)));
        admin.MapGet("dashboard", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new GetSystemDashboardQuery(), ct)));

        // File locks
        admin.MapGet("file-locks", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new GetFileLocksQuery(), ct)));
        // Unlike the other deletes, this answers 200 with the command's result rather than 204.
        admin.MapDelete("file-locks/{lockId:guid}", async (Guid lockId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new AdminForceUnlockFileLockCommand(lockId), ct)));

        // Deadline reminders: every reminder due today, at once
        admin.MapPost("deadline-reminders/run", async (ITaskDeadlineReminderJobService reminders, CancellationToken ct) =>
        {
            await reminders.ProcessRemindersAsync(ct);
            return Results.NoContent();
        });

        // Database backups: each start answers at once with a job to poll
        var backups = admin.MapGroup("backups");
        backups.MapGet("", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new GetDatabaseBackupsQuery(), ct)));
        // Without tail, the last 100 journal entries are asked for.
        backups.MapGet("journal", async (int? tail, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetDatabaseBackupJournalQuery(tail ?? 100), ct)));
        // The answer describes a job. Its progress is polled at jobs/{jobId}.
        backups.MapPost("", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new CreateDatabaseBackupCommand(), ct)));
        // jobId has no route constraint; any path segment is passed on as a string.
        backups.MapGet("jobs/{jobId}", async (string jobId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetDatabaseBackupStatusQuery(jobId), ct)));
        backups.MapPost("verify", async (ISender sender, CancellationToken ct) => Results.Ok(await sender.Send(new VerifyDatabaseBackupsCommand(), ct)));
        backups.MapGet("verify/{jobId}", async (string jobId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetDatabaseVerifyStatusQuery(jobId), ct)));
        // Confirm is passed through as sent. Whether the restore starts without it is the
        // command's decision.
        backups.MapPost("restore", async (DatabaseRestoreRequestDto request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new RestoreDatabaseBackupCommand(request.FileName, request.Confirm), ct)));
        backups.MapGet("restore/{jobId}", async (string jobId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetDatabaseRestoreStatusQuery(jobId), ct)));

        return app;
    }
}
