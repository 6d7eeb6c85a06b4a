namespace BrameLor.Domain.Entities;

/// <summary>
/// A chat message, keyed by (Id, SentAt); a reply names its parent by both.
/// </summary>
public class ChatMessage
{
    public Guid Id { get; set; }

    public Guid ChatId { get; set; }

    public bool IsRead { get; set; }

    public DateTime SentAt { get; set; }

    public long UserId { get; set; }

    public string? Content { get; set; }

    public Guid? ParentMessageId { get; set; }

    public DateTime? ParentMessageSentAt { get; set; }

    public User User { get; set; } = null!;

    public ICollection<ChatMessageAttachment> Attachments { get; set; } = new List<ChatMessageAttachment>();
}
