/*
 * Data shape for one chat message: sender id and name, required text content, mentioned user ids,
 * attachment DTOs, an optional parent message id, send time and a read flag.
 */
namespace BrameLor.Application.Communication.Common;

public class MessageDto
{
    public Guid Id { get; set; }
    public Guid ChatId { get; set; }
    public long UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public required string Content { get; set; }
    public List<long> MentionedUserIds { get; set; } = new();
    public List<ChatMessageAttachmentDto> Attachments { get; set; } = new();
    public Guid? ParentMessageId { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
}
