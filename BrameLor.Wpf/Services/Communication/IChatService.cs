namespace BrameLor.Wpf.Services.Communication;

/// <summary>
/// The user's chats and their messages; messages come newest page first, older ones before a date.
/// </summary>
public interface IChatService
{
    Task<List<ChatDto>> GetUserChatsAsync(string? chatType = null, Guid? relatedEntityId = null);
    Task<ChatDto?> GetChatByEntityAsync(string entityType, Guid entityId);
    Task<List<MessageDto>> GetChatMessagesAsync(Guid chatId, int pageSize = 50, int pageNumber = 0, DateTime? before = null);
}
