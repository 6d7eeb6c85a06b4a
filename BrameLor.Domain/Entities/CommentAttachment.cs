namespace BrameLor.Domain.Entities;

/// <summary>
/// A file attached to a comment.
/// </summary>
public class CommentAttachment
{
    public Guid Id { get; set; }
}
