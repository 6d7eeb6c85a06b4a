using MediatR;

namespace BrameLor.Domain.Events.Communication;

/// <summary>
/// Событие: пользователя упомянули в сообщении чата
/// </summary>
public record UserMentionedInMessageEvent : INotification
{
    public required Guid MessageId { get; init; }
    public required Guid ChatId { get; init; }
    public required long MentionedUserId { get; init; }
    public required long MentionedByUserId { get; init; }
    /// <summary>
    /// ChatName may be null; MessagePreview is required.
    /// </summary>
    public string? ChatName { get; init; }
    public required string MessagePreview { get; init; }
    /// <summary>
    /// Set to the UTC time at creation unless another value is given.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
