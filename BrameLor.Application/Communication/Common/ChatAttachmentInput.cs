/*
 * Holds one attachment's file identifier and an optional display name.
 */
namespace BrameLor.Application.Communication.Common;

public class ChatAttachmentInput
{
    public Guid FileId { get; set; }
    public string? DisplayName { get; set; }
}
