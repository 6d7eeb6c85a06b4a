using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Queries;
using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Tasks.Queries;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Tasks (api/tasks): one route for each method of the client's ITaskService and the client's
/// tasks-by-file lookup.
/// </summary>
public static class TaskEndpoints
{
    public record CompletionRequest(bool IsCompleted);

    public record SectionViewedRequest(TaskViewedSection Section);

    public record UnreadCountersRequest(List<Guid>? TaskIds);

    public record AttachFileRequest(Guid FileId, string? AttachmentType, string? Description, bool IsRequired);

    public static IEndpointRouteBuilder MapTaskEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/tasks").RequireAuthorization();

        // A missing name is sent as an empty string. hasExtension defaults to true.
        group.MapGet("by-file", async (string? name, bool? hasExtension, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTasksByFileNameQuery(name ?? string.Empty, hasExtension ?? true), ct)));

        group.MapGet("project/{projectId:guid}", async (Guid projectId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTasksByProjectQuery(projectId), ct)));

        group.MapGet("my", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTasksForUserQuery(), ct)));

        group.MapGet("my/timeline", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetMyTasksTimelineQuery(), ct)));

        group.MapGet("statistics", async (ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTasksStatisticsQuery(), ct)));

        // A missing TaskIds list is sent as an empty list rather than null.
        group.MapPost("unread-counters", async (UnreadCountersRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTasksUnreadCountersQuery(request.TaskIds ?? []), ct)));

        group.MapPost("", async (CreateTaskCommand command, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(command, ct)));

        group.MapGet("{taskId:guid}", async (Guid taskId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTaskByIdQuery(taskId), ct)));

        // Active for the time tracker: the signed-in user still sees the task, is one of its
        // assignees with their part not done, and the task is not completed or rejected.
        group.MapGet("{taskId:guid}/active", async (Guid taskId, ISender sender, ICurrentUserService currentUser, ITaskStatusLookup statuses, CancellationToken ct) =>
        {
            // Only "not found" and "forbidden" turn into a plain false. Any other exception still
            // propagates as an error.
            TaskDto task;
            try
            {
                task = await sender.Send(new GetTaskByIdQuery(taskId), ct);
            }
            catch (Exception ex) when (ex is NotFoundException or ForbiddenAccessException)
            {
                return Results.Ok(false);
            }
            // A StatusId missing from the map gives an empty name. That name is not terminal, so
            // it does not by itself make the task inactive.
            var status = (await statuses.GetMapAsync(ct)).GetValueOrDefault(task.StatusId) ?? string.Empty;
            // The result is null when the task has no progress list or the caller is not an
            // assignee, and the answer is then false.
            var mine = task.AssigneeProgress?.FirstOrDefault(p => p.UserId == currentUser.UserId);
            return Results.Ok(mine is { CompletedAt: null } && !TaskStatusNames.TerminalStatuses.Contains(status));
        });

        group.MapPut("{taskId:guid}", async (Guid taskId, UpdateTaskCommand command, ISender sender, CancellationToken ct) =>
        {
            // The route's taskId replaces whatever Id the body carried.
            await sender.Send(command with { Id = taskId }, ct);
            return Results.NoContent();
        });

        group.MapDelete("{taskId:guid}", async (Guid taskId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteTaskCommand(taskId), ct);
            return Results.NoContent();
        });

        group.MapPost("{taskId:guid}/opened", async (Guid taskId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new RecordAssigneeTaskOpenedCommand(taskId), ct)));

        group.MapPut("{taskId:guid}/completion", async (Guid taskId, CompletionRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new SetAssigneeCompletionCommand(taskId, request.IsCompleted), ct)));

        group.MapPut("{taskId:guid}/assignees/{userId:long}/completion", async (Guid taskId, long userId, CompletionRequest request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new SetAssigneeCompletionForUserCommand(taskId, userId, request.IsCompleted), ct)));

        group.MapPost("{taskId:guid}/viewed", async (Guid taskId, SectionViewedRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new MarkTaskSectionViewedCommand(taskId, request.Section), ct);
            return Results.NoContent();
        });

        group.MapGet("{taskId:guid}/files", async (Guid taskId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTaskFilesQuery { TaskId = taskId }, ct)));

        // The handlers report a missing task or file and a file already attached in their result.
        group.MapPost("{taskId:guid}/files", async (Guid taskId, AttachFileRequest request, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new AttachFileToTaskCommand
            {
                TaskId = taskId,
                FileId = request.FileId,
                AttachmentType = string.IsNullOrWhiteSpace(request.AttachmentType) ? "Attachment" : request.AttachmentType,
                Description = request.Description,
                IsRequired = request.IsRequired
            }, ct);
            // A failed result answers 400 with the handler's message. The throw sits in the
            // conditional as a throw expression.
            return result.Success ? Results.Ok(result) : throw new BadHttpRequestException(result.ErrorMessage!);
        });

        group.MapDelete("{taskId:guid}/files/{fileId:guid}", async (Guid taskId, Guid fileId, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new DetachFileFromTaskCommand { TaskId = taskId, FileId = fileId }, ct);
            // As with attaching, a failed detach answers 400 with the handler's message.
            return result.Success ? Results.NoContent() : throw new BadHttpRequestException(result.ErrorMessage!);
        });

        return app;
    }
}
