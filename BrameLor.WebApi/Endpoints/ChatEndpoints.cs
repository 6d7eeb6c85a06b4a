using BrameLor.Application.Communication.Commands.AddChatMember;
using BrameLor.Application.Communication.Commands.CreateGroupChat;
using BrameLor.Application.Communication.Commands.RemoveChatMember;
using BrameLor.Application.Communication.Queries.GetChatByEntity;
using BrameLor.Application.Communication.Queries.GetChatMessages;
using BrameLor.Application.Communication.Queries.GetUserChats;
using MediatR;

namespace BrameLor.WebApi.Endpoints;

/// <summary>
/// Chats (api/v1/chats): my chats, the chat of a project or task, a chat's messages, group chats and
/// their members. Messages are sent and marked read through the chat hub.
/// </summary>
public static class ChatEndpoints
{
    public record AddMemberRequest(long UserId);

    public static IEndpointRouteBuilder MapChatEndpoints(this IEndpointRouteBuilder app)
    {
        // Every chat route requires a signed-in user.
        var group = app.MapGroup("api/v1/chats").RequireAuthorization();

        // Both filters are optional and passed through as given, null when absent.
        group.MapGet("", async (string? chatType, Guid? relatedEntityId, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetUserChatsQuery { ChatType = chatType, RelatedEntityId = relatedEntityId }, ct)));

        // No chat, or none the caller may see, is 404: the client reads it as "no chat".
        group.MapGet("by-entity/{entityType}/{entityId:guid}", async (string entityType, Guid entityId, ISender sender, CancellationToken ct) =>
            await sender.Send(new GetChatByEntityQuery { EntityType = entityType, EntityId = entityId }, ct) is { } chat
                ? Results.Ok(chat)
                : Results.NotFound());

        // Without paging values, 50 messages from offset 0 are asked for. beforeDate stays null
        // unless given.
        group.MapGet("{chatId:guid}/messages", async (Guid chatId, int? limit, int? offset, DateTime? beforeDate, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(new GetChatMessagesQuery
            {
                ChatId = chatId,
                Limit = limit ?? 50,
                Offset = offset ?? 0,
                BeforeDate = beforeDate
            }, ct)));

        // The command is bound straight from the request body. The created chat is returned as the
        // command gives it.
        group.MapPost("", async (CreateGroupChatCommand command, ISender sender, CancellationToken ct) =>
            Results.Ok(await sender.Send(command, ct)));

        // The user to add comes from the body, the chat from the path. The answer is 204.
        group.MapPost("{chatId:guid}/members", async (Guid chatId, AddMemberRequest request, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new AddChatMemberCommand { ChatId = chatId, UserId = request.UserId }, ct);
            return Results.NoContent();
        });

        // Both ids come from the path. The answer is 204.
        group.MapDelete("{chatId:guid}/members/{userId:long}", async (Guid chatId, long userId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new RemoveChatMemberCommand { ChatId = chatId, UserId = userId }, ct);
            return Results.NoContent();
        });

        return app;
    }
}
