namespace BrameLor.Domain.Entities;

/// <summary>
/// A chat: a group chat, or the chat of a project or task named by RelatedEntityId.
/// </summary>
public class Chat
{
    public Guid Id { get; set; }

    public string Type { get; set; } = string.Empty;

    public Guid? RelatedEntityId { get; set; }

    public string? Name { get; set; }

    public DateTime CreatedAt { get; set; }

    public ICollection<ChatMember> ChatMembers { get; set; } = new List<ChatMember>();
}
