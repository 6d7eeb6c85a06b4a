using System.Collections.ObjectModel;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Models;

/// <summary>
/// A task comment with its reactions and replies, as the comments view shows it.
/// </summary>
public sealed class CommentItem : ViewModelBase
{
    /// <summary>
    /// Backing fields for the editable state. Identity, author and thread fields below are
    /// init-only and fixed once the item is built.
    /// </summary>
    private string _content = string.Empty;
    private bool _isEdited;
    private DateTime? _updatedAt;
    private bool _isEditing;
    private long _currentUserId;

    public Guid Id { get; init; }
    public Guid TaskId { get; init; }
    public long AuthorId { get; init; }
    public string AuthorName { get; init; } = string.Empty;
    public Guid? ParentCommentId { get; init; }
    public DateTime CreatedAt { get; init; }
    public ObservableCollection<ReactionItem> Reactions { get; init; } = new();
    public ObservableCollection<CommentItem> Replies { get; init; } = new();

    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    public DateTime? UpdatedAt
    {
        get => _updatedAt;
        set => SetProperty(ref _updatedAt, value);
    }

    public bool IsEdited
    {
        get => _isEdited;
        set => SetProperty(ref _isEdited, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    /// <summary>The signed-in user, so the view can tell their own comments.</summary>
    public long CurrentUserId
    {
        get => _currentUserId;
        set
        {
            // SetProperty returns true only on a real change, so IsOwnComment is re-raised only
            // when the user id actually changes.
            if (SetProperty(ref _currentUserId, value))
                OnPropertyChanged(nameof(IsOwnComment));
        }
    }

    /// <summary>
    /// Zero means no signed-in user yet, so nothing counts as own before CurrentUserId is set, even
    /// a comment whose AuthorId is 0.
    /// </summary>
    public bool IsOwnComment => CurrentUserId != 0 && CurrentUserId == AuthorId;
}

/// <summary>
/// One user's reaction to a comment.
/// </summary>
public sealed class ReactionItem
{
    public Guid Id { get; init; }
    public Guid CommentId { get; init; }
    public long UserId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string ReactionType { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
}
