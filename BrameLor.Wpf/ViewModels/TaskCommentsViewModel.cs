/*
 * Keeps the comment thread of one task in an observable list, with older items at the top and
 * newer ones at the bottom, and changes it through the comment service. InitializeAsync resets the
 * paging state and loads the first page of up to 50 top-level comments. LoadOlderCommentsAsync
 * then requests the next page at the current offset, inserts it at the top and raises
 * OlderCommentsPrepended. Adding or deleting a top-level comment moves the same offset by one.
 * Replies are kept in their parent item's Replies collection, not in the top-level list. Failures
 * are logged, and all of them except reaction failures are also shown in an error dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels;

/// <summary>
/// ViewModel для управления комментариями задачи
/// </summary>
public class TaskCommentsViewModel : ViewModelBase
{
    private readonly ICommentService _commentService;
    private readonly ILogger<TaskCommentsViewModel> _logger;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Used as the page size for both the first load and every older page. A page that comes back
    /// with exactly 50 items is taken to mean more may exist. So a task with exactly 100 top-level
    /// comments takes one extra request, which returns empty and ends paging.
    /// </summary>
    private const int PageSize = 50;

    private Guid _taskId;
    private string _newCommentText = string.Empty;
    /// <summary>
    /// When this is set, the next AddCommentAsync posts a reply to this item and appends the result
    /// to its Replies. It is cleared after a successful add, or by CancelReply.
    /// </summary>
    private CommentItem? _replyingTo;
    private bool _isLoading;

    // Пагинация (хронология: хвост показывается при открытии, старые — по скроллу)
    private bool _isLoadingOlder;
    /// <summary>
    /// Number of top-level comments already shown, counted from the newest end. Each descending
    /// query skips this many, so it must equal the top-level items in the list since the last reset.
    /// </summary>
    private int _olderOffset;
    private bool _hasMoreOlder = true;
    private bool _loadOlderEnabled;

    /// <summary>Порядок комментариев от старых к новым (MessagesControl в паттерне transcript flip: новые внизу)</summary>
    public ObservableCollection<CommentItem> Comments { get; } = new();

    /// <summary>Событие вызывается при изменении списка комментариев</summary>
    public event Action? CommentsChanged;

    /// <summary>Событие вызывается при препенде старых комментариев; параметр — число вставленных элементов</summary>
    public event Action<int>? OlderCommentsPrepended;

    public Guid TaskId
    {
        get => _taskId;
        set => SetProperty(ref _taskId, value);
    }

    public string NewCommentText
    {
        get => _newCommentText;
        set
        {
            // After the text changes, AddCommentCommand is asked to re-query CanAddComment. This
            // keeps its enabled state in step with whether the text is blank. If the command is
            // not an AsyncRelayCommand, nothing is raised.
            SetProperty(ref _newCommentText, value);
            (AddCommentCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public CommentItem? ReplyingTo
    {
        get => _replyingTo;
        set => SetProperty(ref _replyingTo, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>Идёт подгрузка более старых комментариев</summary>
    public bool IsLoadingOlder
    {
        get => _isLoadingOlder;
        private set => SetProperty(ref _isLoadingOlder, value);
    }

    /// <summary>На сервере остались старые комментарии</summary>
    public bool HasMoreOlder
    {
        get => _hasMoreOlder;
        private set => SetProperty(ref _hasMoreOlder, value);
    }

    /// <summary>
    /// Разрешает подгрузку старых комментариев (инициатор: скролл до верха).
    /// Сбрасывается при каждом <see cref="InitializeAsync"/>, чтобы переход
    /// между задачами не тригерил цепочку препендов для нового TaskId.
    /// </summary>
    public bool LoadOlderEnabled
    {
        get => _loadOlderEnabled;
        set => SetProperty(ref _loadOlderEnabled, value);
    }

    public ICommand LoadCommentsCommand { get; }
    public ICommand AddCommentCommand { get; }
    public ICommand EditCommentCommand { get; }
    public ICommand SaveCommentCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand DeleteCommentCommand { get; }
    public ICommand AddReactionCommand { get; }
    public ICommand RemoveReactionCommand { get; }
    public ICommand ReplyToCommentCommand { get; }
    public ICommand CancelReplyCommand { get; }

    public TaskCommentsViewModel(ICommentService commentService, ILogger<TaskCommentsViewModel> logger, ICurrentUserService currentUserService, IDialogService dialogService)
    {
        _commentService = commentService;
        _logger = logger;
        _currentUserService = currentUserService;
        _dialogService = dialogService;

        LoadCommentsCommand = new AsyncRelayCommand(LoadCommentsAsync);
        AddCommentCommand = new AsyncRelayCommand(AddCommentAsync, CanAddComment);
        EditCommentCommand = new RelayCommand(param => StartEditingComment(param as CommentItem));
        SaveCommentCommand = new AsyncRelayCommand<CommentItem>(SaveCommentAsync);
        CancelEditCommand = new RelayCommand(param => CancelEditingComment(param as CommentItem));
        DeleteCommentCommand = new AsyncRelayCommand<CommentItem>(DeleteCommentAsync);
        // Reactions are started without awaiting. Both helpers catch and log their own exceptions,
        // so a failure never reaches the command. Only the "Like" type is ever sent.
        AddReactionCommand = new RelayCommand(param =>
        {
            if (param is CommentItem comment)
                _ = AddReactionAsync(comment, "Like");
        });
        RemoveReactionCommand = new RelayCommand(param =>
        {
            if (param is CommentItem comment)
                _ = RemoveReactionAsync(comment, "Like");
        });
        ReplyToCommentCommand = new RelayCommand(param => StartReply(param as CommentItem));
        CancelReplyCommand = new RelayCommand(_ => CancelReply());
    }

    /// <summary>
    /// Инициализация ViewModel с указанием задачи
    /// </summary>
    public async Task InitializeAsync(Guid taskId)
    {
        // Paging state is reset before the list is cleared, and LoadCommentsAsync later sets the
        // offset and HasMoreOlder from the page it receives. Nothing in this class sets
        // LoadOlderEnabled back to true, so older pages stay blocked until the view enables them.
        TaskId = taskId;
        LoadOlderEnabled = false;
        _olderOffset = 0;
        HasMoreOlder = true;
        Comments.Clear();
        await LoadCommentsAsync();
    }

    /// <summary>
    /// Загрузка комментариев для задачи
    /// </summary>
    private async Task LoadCommentsAsync()
    {
        try
        {
            IsLoading = true;
            LoadOlderEnabled = false;
            _logger.LogInformation("📋 Загрузка хвоста комментариев для задачи {TaskId}", TaskId);
            // Offset 0 requests the first page. The list is cleared only after the response
            // arrives. So if LoadCommentsCommand runs on its own and the call fails, the comments
            // already shown stay in place.
            var timelineComments = await _commentService.GetTaskCommentsAsync(TaskId, PageSize, 0);

            Comments.Clear();
            foreach (var comment in timelineComments)
            {
                // Each item is stamped with the current user id, or 0 when none is known. Older
                // pages, new comments and local reactions use the same rule.
                comment.CurrentUserId = _currentUserService.UserId ?? 0;
                Comments.Add(comment);
            }

            // Example: a page of 50 gives offset 50 and HasMoreOlder true. A page of 12 gives
            // offset 12 and HasMoreOlder false, so no older page is ever requested.
            _olderOffset = timelineComments.Count;
            HasMoreOlder = timelineComments.Count == PageSize;

            // This event fires only here and in AddCommentAsync. Prepends raise
            // OlderCommentsPrepended instead, and edits and deletes raise no list event.
            CommentsChanged?.Invoke();
            _logger.LogInformation("✅ Загружено {Count} комментариев (хвост), HasMoreOlder={HasMore}",
                timelineComments.Count, HasMoreOlder);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка загрузки комментариев");
            _dialogService.ShowError("Ошибка при загрузке комментариев", "Ошибка");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Подгрузка комментариев раньше текущего offset с препендом в начало списка
    /// </summary>
    public async Task LoadOlderCommentsAsync()
    {
        // IsLoading блокируем тоже: пока грузится хвост, препенда быть не должно
        if (!LoadOlderEnabled || !HasMoreOlder || IsLoadingOlder || IsLoading) return;

        try
        {
            IsLoadingOlder = true;
            _logger.LogInformation("📋 Подгрузка старых комментариев TaskId={TaskId} offset={Offset}", TaskId, _olderOffset);

            // The page starts right after the top-level comments already counted. Example: at
            // offset 50 with a full page, 50 more items come back and the offset becomes 100.
            var older = await _commentService.GetTaskCommentsAsync(TaskId, PageSize, _olderOffset);

            // An empty page ends paging without touching the list or raising the event. This is
            // the normal ending when the previous page held exactly PageSize items.
            if (older.Count == 0)
            {
                HasMoreOlder = false;
                return;
            }

            var currentUserId = _currentUserService.UserId ?? 0;
            foreach (var comment in older)
                comment.CurrentUserId = currentUserId;

            // Препенд в начало списка (старые выше) с сохранением позиции — обработчик View
            for (var i = 0; i < older.Count; i++)
                Comments.Insert(i, older[i]);

            // Because older[i] is inserted at index i, the page keeps its returned order above the
            // existing items: page [a,b] over list [x,y] gives [a,b,x,y]. The offset then grows by
            // the page count, and a short page ends paging.
            _olderOffset += older.Count;
            HasMoreOlder = older.Count == PageSize;

            // The offset and HasMoreOlder are already updated when handlers run. IsLoadingOlder is
            // still true at that point, though, so a call to LoadOlderCommentsAsync from inside a
            // handler is rejected by the guard.
            OlderCommentsPrepended?.Invoke(older.Count);
            _logger.LogInformation("✅ Препенд {Count} старых комментариев, offset={Offset}, HasMoreOlder={HasMore}",
                older.Count, _olderOffset, HasMoreOlder);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка подгрузки старых комментариев");
            _dialogService.ShowError("Ошибка при подгрузке комментариев", "Ошибка");
        }
        finally
        {
            IsLoadingOlder = false;
        }
    }

    /// <summary>
    /// Добавление нового комментария
    /// </summary>
    private async Task AddCommentAsync()
    {
        try
        {
            _logger.LogInformation("➕ Добавление комментария");
            // ReplyingTo?.Id is null for a top-level comment. The item the service returns is
            // placed into the list directly; the thread is not reloaded.
            var newCommentRaw = await _commentService.CreateCommentAsync(TaskId, NewCommentText, ReplyingTo?.Id);
            var userId = _currentUserService.UserId ?? 0;
            newCommentRaw.CurrentUserId = userId;

            if (ReplyingTo != null)
            {
                // A reply goes only into its parent's Replies, so the top-level list and the
                // offset stay unchanged.
                ReplyingTo.Replies.Add(newCommentRaw);
            }
            else
            {
                // Хронологический низ: новый комментарий добавляется в конец списка
                Comments.Add(newCommentRaw);
                // The server counts top-level comments from the newest end, so the offset grows too.
                _olderOffset++;
            }

            // Text and reply target are cleared only after success. On failure both remain, so the
            // same comment can be sent again.
            NewCommentText = string.Empty;
            ReplyingTo = null;

            // Уведомляем об изменении комментариев
            CommentsChanged?.Invoke();
            
            _logger.LogInformation("✅ Комментарий добавлен");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка добавления комментария");
            _dialogService.ShowError("Ошибка при добавлении комментария", "Ошибка");
        }
    }

    private bool CanAddComment()
    {
        // Text that is empty or only whitespace cannot be sent, and sending is blocked while a
        // full reload is running.
        return !string.IsNullOrWhiteSpace(NewCommentText) && !IsLoading;
    }

    private void StartEditingComment(CommentItem? comment)
    {
        if (comment != null)
        {
            // Editing is only a flag on the item. SaveCommentAsync later sends the item's own
            // Content as it is at that moment.
            comment.IsEditing = true;
        }
    }

    /// <summary>
    /// Сохранение отредактированного комментария
    /// </summary>
    private async Task SaveCommentAsync(CommentItem? comment)
    {
        if (comment == null) return;

        try
        {
            _logger.LogInformation("✏️ Сохранение комментария {CommentId}", comment.Id);
            // Local state changes only after the server call returns. On failure IsEditing stays
            // true and the edited text is kept. UpdatedAt is set from the local clock.
            await _commentService.UpdateCommentAsync(TaskId, comment.Id, comment.Content);
            comment.IsEditing = false;
            comment.IsEdited = true;
            comment.UpdatedAt = DateTime.Now;
            _logger.LogInformation("✅ Комментарий сохранен");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка сохранения комментария");
            _dialogService.ShowError("Ошибка при сохранении комментария", "Ошибка");
        }
    }

    private void CancelEditingComment(CommentItem? comment)
    {
        if (comment != null)
        {
            comment.IsEditing = false;
        }
    }

    /// <summary>
    /// Удаление комментария
    /// </summary>
    private async Task DeleteCommentAsync(CommentItem? comment)
    {
        if (comment == null) return;

        // Подтверждение перед удалением
        if (!_dialogService.ShowConfirmation("Вы уверены, что хотите удалить этот комментарий?", "Подтверждение удаления"))
        {
            return;
        }

        try
        {
            _logger.LogInformation("🗑️ Удаление комментария {CommentId}", comment.Id);
            await _commentService.DeleteCommentAsync(TaskId, comment.Id);

            // A reply's parent is searched for only among the top-level items. If the parent is
            // not in the list, the reply is deleted on the server but no local list changes.
            if (comment.ParentCommentId.HasValue)
            {
                var parent = Comments.FirstOrDefault(c => c.Id == comment.ParentCommentId.Value);
                parent?.Replies.Remove(comment);
            }
            else
            {
                Comments.Remove(comment);
                // The deleted comment no longer counts on the server, so the offset shrinks too.
                _olderOffset--;
            }

            _logger.LogInformation("✅ Комментарий удален");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка удаления комментария");
            _dialogService.ShowError("Ошибка при удалении комментария", "Ошибка");
        }
    }

    private async Task AddReactionAsync(CommentItem? comment, string reactionType)
    {
        try
        {
            _logger.LogInformation("👍 Добавление реакции {ReactionType}", reactionType);
            // The local reaction is added only after the server accepts it. It gets a new local
            // Guid and the fixed display name "Вы". Errors are logged without a dialog.
            await _commentService.AddReactionAsync(TaskId, comment.Id, reactionType);
            comment.Reactions.Add(new ReactionItem
            {
                Id = Guid.NewGuid(),
                CommentId = comment.Id,
                UserId = _currentUserService.UserId ?? 0,
                UserName = "Вы",
                ReactionType = reactionType,
                CreatedAt = DateTime.Now
            });
            _logger.LogInformation("✅ Реакция добавлена");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка добавления реакции");
        }
    }

    private async Task RemoveReactionAsync(CommentItem? comment, string reactionType)
    {
        try
        {
            _logger.LogInformation("🗑️ Удаление реакции {ReactionType}", reactionType);
            // After the server call succeeds, the first local reaction of this type by the current
            // user is removed. If there is none, the list stays as it is and success is still
            // logged.
            await _commentService.RemoveReactionAsync(TaskId, comment.Id, reactionType);
            var currentUserId = _currentUserService.UserId ?? 0;
            var reaction = comment.Reactions.FirstOrDefault(r => 
                r.UserId == currentUserId && 
                r.ReactionType == reactionType);
            if (reaction != null)
            {
                comment.Reactions.Remove(reaction);
            }
            _logger.LogInformation("✅ Реакция удалена");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка удаления реакции");
        }
    }

    private void StartReply(CommentItem? comment)
    {
        // A command parameter that is not a CommentItem arrives as null here, which clears the
        // reply target just as CancelReply does.
        ReplyingTo = comment;
    }

    private void CancelReply()
    {
        ReplyingTo = null;
    }
}
