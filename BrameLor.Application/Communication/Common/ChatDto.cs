/*
 * Plain data shapes for a chat: its id, optional name, string type, optional related entity id and
 * creation time, an unread counter, a single last message plus a LatestMessages list, and members
 * described by user id, name and join time.
 */
namespace BrameLor.Application.Communication.Common;

public class ChatDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string Type { get; set; } = string.Empty;
    public Guid? RelatedEntityId { get; set; }
    public DateTime CreatedAt { get; set; }
    public MessageDto? LastMessage { get; set; }
    public int UnreadCount { get; set; }
    public List<ChatMemberDto> Members { get; set; } = new();
    public List<MessageDto> LatestMessages { get; set; } = new();
}

public class ChatMemberDto
{
    public long UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
}
