namespace BrameLor.Domain.Entities;

/// <summary>
/// One user's reaction of one type to a comment.
/// </summary>
public class CommentReaction
{
    public Guid Id { get; set; }

    public Guid CommentId { get; set; }

    public long UserId { get; set; }

    public string ReactionType { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public User User { get; set; } = null!;
}
