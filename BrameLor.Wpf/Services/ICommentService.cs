/*
 * Task comment operations. Every call needs the task id, and single-comment calls also need the
 * comment id.
 */
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services;

public interface ICommentService
{
    /// <summary>
    /// By default this returns the first 50 comments (offset 0) with replies included.
    /// </summary>
    Task<List<CommentItem>> GetTaskCommentsAsync(Guid taskId, int limit = 50, int offset = 0, bool includeReplies = true);
    Task<CommentItem?> GetCommentByIdAsync(Guid taskId, Guid commentId);
    /// <summary>
    /// A null parentCommentId makes a top-level comment; a value makes it a reply.
    /// </summary>
    Task<CommentItem?> CreateCommentAsync(Guid taskId, string content, Guid? parentCommentId = null);
    Task UpdateCommentAsync(Guid taskId, Guid commentId, string content);
    Task DeleteCommentAsync(Guid taskId, Guid commentId);
    Task AddReactionAsync(Guid taskId, Guid commentId, string reactionType);
    Task RemoveReactionAsync(Guid taskId, Guid commentId, string reactionType);
}
