namespace BrameLor.Application.Communication.Configuration;

/// <summary>
/// Ограничения и настройки модуля чатов.
/// </summary>
public class ChatSettings
{
    /// <summary>
    /// Name of the configuration section these settings are read from.
    /// </summary>
    public const string SectionName = "Chat";

    /// <summary>
    /// Максимальное количество вложений к одному сообщению.
    /// </summary>
    public int MaxAttachmentsPerMessage { get; set; } = 20;
}
