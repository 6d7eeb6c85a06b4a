namespace BrameLor.Domain.Entities;

/// <summary>
/// A comment on a task; a reply names its parent in ParentCommentId, and EditHistory keeps earlier texts as JSON.
/// </summary>
public class Comment
{
    public Guid Id { get; set; }

    public Guid TaskId { get; set; }

    public long AuthorId { get; set; }

    public string Content { get; set; } = string.Empty;

    public Guid? ParentCommentId { get; set; }

    public DateTime CreatedAt { get; set; }

    public bool IsEdited { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public string? EditHistory { get; set; }

    public User Author { get; set; } = null!;

    public ICollection<CommentReaction> Reactions { get; set; } = new List<CommentReaction>();

    public ICollection<Comment> Replies { get; set; } = new List<Comment>();
}
