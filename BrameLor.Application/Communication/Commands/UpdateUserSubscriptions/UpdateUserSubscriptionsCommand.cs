namespace BrameLor.Application.Communication.Commands.UpdateUserSubscriptions;

using MediatR;

/// <summary>
/// ✅ Команда для обновления подписок пользователя на уведомления
/// </summary>
public record UpdateUserSubscriptionsCommand : IRequest<Unit>
{
  /// <summary>
  /// Тип уведомления (например, "chat.message")
  /// </summary>
  public required string NotificationType { get; init; }

  /// <summary>
  /// Включить in-app уведомления
  /// </summary>
  public bool InAppEnabled { get; init; }

  /// <summary>
  /// Включить email уведомления
  /// </summary>
  public bool EmailEnabled { get; init; }

  /// <summary>
  /// Включить Telegram уведомления
  /// </summary>
  public bool TelegramEnabled { get; init; }
}
