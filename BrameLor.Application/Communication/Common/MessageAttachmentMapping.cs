/*
 * Turns stored message attachments into DTOs and gathers the file ids whose paths those DTOs need.
 * CollectFileIds yields the ids across a batch of messages, and ToDtos then takes a Guid-to-path
 * map for them.
 */
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Communication.Common;

public static class MessageAttachmentMapping
{
    public static List<ChatMessageAttachmentDto> ToDtos(
        IEnumerable<ChatMessageAttachment> attachments,
        IReadOnlyDictionary<Guid, string> fileIdToPath)
    {
        // Output follows SortOrder; an id missing from the map gives a null VirtualPath rather
        // than an exception.
        return attachments
            .OrderBy(a => a.SortOrder)
            .Select(a => new ChatMessageAttachmentDto
            {
                FileId = a.FileId,
                FileName = a.DisplayName,
                VirtualPath = fileIdToPath.TryGetValue(a.FileId, out var p) ? p : null
            })
            .ToList();
    }

    public static List<Guid> CollectFileIds(IEnumerable<ChatMessage> messages)
    {
        // Distinct keeps a file shared by several messages from appearing twice.
        return messages
            .SelectMany(m => m.Attachments)
            .Select(a => a.FileId)
            .Distinct()
            .ToList();
    }
}
