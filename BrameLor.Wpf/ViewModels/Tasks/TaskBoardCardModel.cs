namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// A task card of the list and board, with the counters shown on it.
/// </summary>
public sealed class TaskBoardCardModel : ViewModelBase
{
    /// <summary>
    /// The counters start at 0 and are not set by TaskBoardViewModel.CreateCard.
    /// </summary>
    private int _attachedFilesCount;
    private int _unreadFilesCount;
    private int _totalCommentsCount;
    private int _unreadCommentsCount;
    private int _checklistTotalItemsCount;
    private int _checklistCompletedItemsCount;

    /// <summary>
    /// The task is fixed for the card's lifetime. When the task changes, the board replaces the
    /// whole card instead of editing this one.
    /// </summary>
    public TaskBoardCardModel(TaskDisplayModel task)
    {
        Task = task;
    }

    public TaskDisplayModel Task { get; }

    public int AttachedFilesCount
    {
        get => _attachedFilesCount;
        set => SetProperty(ref _attachedFilesCount, value);
    }

    public int UnreadFilesCount
    {
        get => _unreadFilesCount;
        set => SetProperty(ref _unreadFilesCount, value);
    }

    public int TotalCommentsCount
    {
        get => _totalCommentsCount;
        set => SetProperty(ref _totalCommentsCount, value);
    }

    public int UnreadCommentsCount
    {
        get => _unreadCommentsCount;
        set => SetProperty(ref _unreadCommentsCount, value);
    }

    public int ChecklistTotalItemsCount
    {
        get => _checklistTotalItemsCount;
        set => SetProperty(ref _checklistTotalItemsCount, value);
    }

    /// <summary>
    /// Both checklist counters are taken as set, with no check that completed stays within total.
    /// </summary>
    public int ChecklistCompletedItemsCount
    {
        get => _checklistCompletedItemsCount;
        set => SetProperty(ref _checklistCompletedItemsCount, value);
    }
}
