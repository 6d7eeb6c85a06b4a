namespace BrameLor.Application.Communication.Common;

/// <summary>
/// Вложение сообщения чата и ссылка для открытия.
/// </summary>
public class ChatMessageAttachmentDto
{
    public Guid FileId { get; set; }
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Относительный путь к файлу, если он известен.
    /// </summary>
    public string? VirtualPath { get; set; }
}
