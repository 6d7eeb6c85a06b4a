using MediatR;
using BrameLor.Application.Communication.Common;

namespace BrameLor.Application.Communication.Commands.SendMessage;

/// <summary>
/// Команда отправки сообщения в чат
/// </summary>
public record SendMessageCommand : IRequest<MessageDto>
{
  /// <summary>
  /// Идентификатор чата
  /// </summary>
  public Guid ChatId { get; init; }

  /// <summary>
  /// Текст сообщения
  /// </summary>
  public string Content { get; init; } = string.Empty;

  /// <summary>
  /// Идентификатор родительского сообщения (для ответов)
  /// </summary>
  public Guid? ParentMessageId { get; init; }

  /// <summary>
  /// Вложения файлов
  /// </summary>
  public IReadOnlyList<ChatAttachmentInput> Attachments { get; init; } = Array.Empty<ChatAttachmentInput>();

  /// <summary>
  /// Идентификатор отправителя пользователя
  /// </summary>
  public long UserId { get; init; }
}
