using BrameLor.Application.Communication.Commands.MarkMessagesAsRead;
using BrameLor.Application.Communication.Commands.SendMessage;
using BrameLor.Application.Communication.Common;
using BrameLor.Application.Communication.Queries.GetChatMessages;
using BrameLor.WebApi.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace BrameLor.WebApi.Hubs;

/// <summary>
/// <c>/hubs/chat</c>: the client joins the chat it shows, sends messages, typing and read marks here,
/// and receives <c>ReceiveMessage</c>, <c>OnUserTyping</c> and <c>OnMessagesRead</c> for the chats it joined.
/// </summary>
[Authorize]
public class ChatHub : Hub
{
    private readonly ISender _sender;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ChatHub(ISender sender, IHttpContextAccessor httpContextAccessor)
    {
        _sender = sender;
        _httpContextAccessor = httpContextAccessor;
    }

    public static string GroupOf(Guid chatId) => $"chat:{chatId}";

    public async Task SendMessage(string chatId, string content, string? parentMessageId, List<ChatAttachmentInput>? attachments)
    {
        var message = await SendForCallerAsync(new SendMessageCommand
        {
            ChatId = Guid.Parse(chatId),
            Content = content,
            ParentMessageId = string.IsNullOrEmpty(parentMessageId) ? null : Guid.Parse(parentMessageId),
            Attachments = attachments ?? new List<ChatAttachmentInput>(),
            UserId = long.Parse(Context.UserIdentifier!)
        });
        await Clients.Group(GroupOf(message.ChatId)).SendAsync("ReceiveMessage", message);
    }

    /// <summary>
    /// Joins only a caller who may read the chat: the history query decides, as for the REST read
    /// (a chat member; for a project chat, whoever may view the project), and refuses anyone else.
    /// </summary>
    public async Task JoinChat(string chatId)
    {
        await SendForCallerAsync(new GetChatMessagesQuery { ChatId = Guid.Parse(chatId), Limit = 0 });
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(Guid.Parse(chatId)));
    }

    public Task LeaveChat(string chatId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, GroupOf(Guid.Parse(chatId)));

    public Task UserTyping(string chatId) =>
        Clients.OthersInGroup(GroupOf(Guid.Parse(chatId))).SendAsync("OnUserTyping",
            chatId, long.Parse(Context.UserIdentifier!), Context.User?.FindFirst(JwtClaims.Name)?.Value ?? string.Empty, DateTime.UtcNow);

    public async Task MessagesRead(string chatId, List<string> messageIds)
    {
        var ids = messageIds.Select(Guid.Parse).ToList();
        await SendForCallerAsync(new MarkMessagesAsReadCommand { ChatId = Guid.Parse(chatId), MessageIds = ids });
        await Clients.Group(GroupOf(Guid.Parse(chatId))).SendAsync("OnMessagesRead", chatId, ids);
    }

    /// <summary>
    /// Handlers read the caller from the request's context; a hub call over long polling runs
    /// outside the request that opened the connection, so its context is handed on.
    /// </summary>
    private Task<T> SendForCallerAsync<T>(IRequest<T> request)
    {
        _httpContextAccessor.HttpContext ??= Context.GetHttpContext();
        return _sender.Send(request, Context.ConnectionAborted);
    }
}
