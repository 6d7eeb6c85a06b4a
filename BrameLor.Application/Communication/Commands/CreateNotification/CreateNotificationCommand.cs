using BrameLor.Application.Communication.Common;
using MediatR;

namespace BrameLor.Application.Communication.Commands.CreateNotification;

/// <summary>
/// Команда создания уведомления для пользователя.
/// Создает запись в БД.
/// </summary>
public record CreateNotificationCommand : IRequest<NotificationDto>
{
    /// <summary>
    /// ID пользователя-получателя уведомления
    /// </summary>
    public required long UserId { get; init; }

    /// <summary>
    /// Тип уведомления
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    /// Текст уведомления
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Тип связанной сущности (опционально)
    /// </summary>
    public string? EntityType { get; init; }

    /// <summary>
    /// ID связанной сущности (опционально)
    /// </summary>
    public Guid? EntityId { get; init; }
}
