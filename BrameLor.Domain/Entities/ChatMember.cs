namespace BrameLor.Domain.Entities;

/// <summary>
/// A user's membership of a chat; keyed by (ChatId, UserId).
/// </summary>
public class ChatMember
{
    public Guid ChatId { get; set; }

    public long UserId { get; set; }

    public DateTime JoinedAt { get; set; }

    public User User { get; set; } = null!;
}
