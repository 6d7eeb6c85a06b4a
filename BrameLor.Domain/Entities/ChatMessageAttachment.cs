namespace BrameLor.Domain.Entities;

/// <summary>
/// A file attached to a chat message, in SortOrder.
/// </summary>
public class ChatMessageAttachment
{
    public Guid Id { get; set; }

    public int SortOrder { get; set; }

    public Guid FileId { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public Guid MessageId { get; set; }

    public DateTime MessageSentAt { get; set; }
}
