using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services.Mail;

/// <summary>
/// The registration mailbox over IMAP: its unprocessed incoming mails, their bodies and
/// attachments, moving them once processed or as spam, filing sent copies, and sorting the inbox
/// into per-domain folders. Messages are addressed by their UID in the folder they were read from.
/// </summary>
public interface IImapMailService : IAsyncDisposable
{
    /// <summary>Reports each inbox mail of the last <paramref name="maxAgeDays"/> days that the server has not seen processed, as soon as it is read.</summary>
    Task GetUnprocessedMailsAsync(int maxAgeDays, IProgress<MailMessage> progress, CancellationToken cancellationToken = default);

    /// <summary>A mail by its Message-ID, searched in the processed folder, then the inbox; null when neither has it.</summary>
    Task<MailMessage?> GetMessageByIdAsync(string messageId, CancellationToken cancellationToken = default);

    Task<byte[]> GetRawMessageAsync(uint uid, CancellationToken cancellationToken = default);
    Task<byte[]> DownloadAttachmentAsync(uint uid, int attachmentIndex, CancellationToken cancellationToken = default);

    /// <summary>Records the mail as processed on the server (action: Registered, Ignored) and moves it out of the inbox.</summary>
    Task MarkAsProcessedAsync(string messageId, string action, uint? uid, CancellationToken cancellationToken = default);

    Task MoveToSpamAsync(string messageId, uint? uid, CancellationToken cancellationToken = default);
    Task AppendToSentAsync(byte[] messageBytes, CancellationToken cancellationToken = default);

    /// <summary>Inbox UIDs grouped by the sender's domain.</summary>
    Task<Dictionary<string, List<uint>>> GroupMailsByDomainAsync(IProgress<(int current, int total)> progress, CancellationToken cancellationToken = default);

    Task CreateFolderIfNotExistsAsync(string folderName, CancellationToken cancellationToken = default);
    Task MoveMailsToFolderAsync(string folderName, IReadOnlyList<uint> uids, IProgress<(int current, int total)> progress, CancellationToken cancellationToken = default);
}
