namespace BrameLor.Wpf.ViewModels.Communication;

/// <summary>
/// Вложение, ожидающее отправки в чат
/// </summary>
public sealed class PendingChatAttachment
{
    /// <summary>
    /// Holds only the file id and the display name; the file is referenced by id, not by content.
    /// </summary>
    public PendingChatAttachment(Guid fileId, string displayName)
    {
        FileId = fileId;
        DisplayName = displayName;
    }

    public Guid FileId { get; }

    public string DisplayName { get; }
}
