using BrameLor.Application.Comments.Commands;
using BrameLor.Application.Comments.Common;
using BrameLor.Application.Comments.Queries;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>Comments of a task, their replies and reactions, as the client's CommentService calls them.</summary>
public static class CommentEndpoints
{
    public static IEndpointRouteBuilder MapCommentEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route here nests under the task's id and needs a signed-in user. A segment that is
        // not a guid does not match the route, so it gets 404 instead of a binding error.
        var comments = app.MapGroup("api/tasks/{taskId:guid}/comments").RequireAuthorization();

        // Omitted query values default to 50 comments from offset 0, with replies included. Values
        // that are sent pass through unchanged.
        comments.MapGet("", async (Guid taskId, int? limit, int? offset, bool? includeReplies, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetTaskCommentsQuery
            {
                TaskId = taskId,
                Limit = limit ?? 50,
                Offset = offset ?? 0,
                IncludeReplies = includeReplies ?? true
            }, ct)));

        // Only the comment id reaches the query. The route's taskId is matched but not passed on.
        // A null result answers 404.
        comments.MapGet("{commentId:guid}", async (Guid commentId, ISender sender, CancellationToken ct) =>
            await sender.Send(new GetCommentByIdQuery { CommentId = commentId }, ct) is { } comment ? Results.Ok(comment) : Results.NotFound());

        comments.MapPost("", async (Guid taskId, CreateCommentDto request, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new CreateCommentCommand { TaskId = taskId, Content = request.Content, ParentCommentId = request.ParentCommentId }, ct)));

        comments.MapPut("{commentId:guid}", async (Guid commentId, UpdateCommentDto request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new UpdateCommentCommand { CommentId = commentId, Content = request.Content }, ct);
            return Results.NoContent();
        });

        comments.MapDelete("{commentId:guid}", async (Guid commentId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new DeleteCommentCommand { CommentId = commentId }, ct);
            return Results.NoContent();
        });

        comments.MapPost("{commentId:guid}/reactions", async (Guid commentId, AddReactionDto request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new AddReactionToCommentCommand { CommentId = commentId, ReactionType = request.ReactionType }, ct);
            return Results.NoContent();
        });

        // The reaction type is a free string segment and is passed as sent.
        comments.MapDelete("{commentId:guid}/reactions/{reactionType}", async (Guid commentId, string reactionType, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new RemoveReactionFromCommentCommand { CommentId = commentId, ReactionType = reactionType }, ct);
            return Results.NoContent();
        });

        return app;
    }
}
