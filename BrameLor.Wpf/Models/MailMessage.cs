namespace BrameLor.Wpf.Models;

/// <summary>
/// An incoming mail as read from the IMAP inbox.
/// </summary>
public sealed class MailMessage
{
    public string MessageId { get; init; } = string.Empty;
    /// <summary>The message's UID in the folder it was read from; null when it is not known.</summary>
    public uint? ImapUid { get; init; }
    public string From { get; init; } = string.Empty;
    public string? FromName { get; init; }
    public string SenderDomain { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public DateTime ReceivedAt { get; init; }
    /// <summary>The HTML body, or the text body when the mail has no HTML part.</summary>
    public string Body { get; init; } = string.Empty;
    public string BodyText { get; init; } = string.Empty;
    public string BodyPreview { get; init; } = string.Empty;
    public IReadOnlyList<MailAttachment> Attachments { get; init; } = Array.Empty<MailAttachment>();
}

/// <summary>
/// An attachment of a mail, addressed by its index among the message's attachments.
/// </summary>
public sealed record MailAttachment(string FileName, int Index);
