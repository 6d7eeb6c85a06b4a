/*
 * Holds one task assignee for display as a chip and turns that person's progress timestamps into
 * completed and in-progress states. The constructor stores the permission flags and runs
 * ApplyProgress, which can be called again later to refresh. Each state setter re-announces the
 * computed flags that choose between a toggle, an in-progress icon and a read-only completed mark.
 */
using BrameLor.Wpf.ViewModels.Projects;
using System.Windows;

namespace BrameLor.Wpf.ViewModels.Tasks;

public sealed class AssigneeChipItem : ViewModelBase
{
    private readonly bool _allowCompletionToggle;
    /// <summary>
    /// Lets the toggle appear on other users' chips, but only while _allowCompletionToggle is also
    /// set.
    /// </summary>
    private readonly bool _canManageCompletion;
    private bool _isCompleted;
    private bool _isInProgress;

    public AssigneeChipItem(long userId, string fullName, string email, bool isCurrentUser, BrameLor.Application.Tasks.Common.TaskAssigneeProgressDto progress, bool allowCompletionToggle = true, bool canManageCompletion = false)
    {
        UserId = userId;
        FullName = fullName;
        Email = email;
        IsCurrentUser = isCurrentUser;
        _allowCompletionToggle = allowCompletionToggle;
        _canManageCompletion = canManageCompletion;
        ApplyProgress(progress);
    }

    public long UserId { get; }
    public string FullName { get; }
    public string Email { get; }
    public bool IsCurrentUser { get; }

    public bool IsCompleted
    {
        get => _isCompleted;
        private set
        {
            if (SetProperty(ref _isCompleted, value))
            {
                // The computed flags have no setters of their own, so they are re-announced here
                // whenever the state changes.
                OnPropertyChanged(nameof(ShowCompletionToggle));
                OnPropertyChanged(nameof(ShowCompletedReadOnly));
            }
        }
    }

    public bool IsInProgress
    {
        get => _isInProgress;
        private set
        {
            if (SetProperty(ref _isInProgress, value))
            {
                OnPropertyChanged(nameof(ShowCompletionToggle));
                OnPropertyChanged(nameof(ShowInProgressIcon));
            }
        }
    }

    /// <summary>Тоггл: свою строку (если разрешено в этом режиме) или чужую (только исполнитель вкладки «Все задачи»).</summary>
    public bool ShowCompletionToggle => _allowCompletionToggle && ((IsCurrentUser && (IsInProgress || IsCompleted)) || (_canManageCompletion && !IsCurrentUser));

    /// <summary>
    /// The icon and the read-only mark show only when the toggle is hidden, and never both at once,
    /// since in-progress excludes completed.
    /// </summary>
    public bool ShowInProgressIcon => !ShowCompletionToggle && IsInProgress;

    public bool ShowCompletedReadOnly => !ShowCompletionToggle && IsCompleted;

    public void ApplyProgress(BrameLor.Application.Tasks.Common.TaskAssigneeProgressDto? progress)
    {
        var started = progress?.StartedAt is not null;
        var completed = progress?.CompletedAt is not null;
        IsCompleted = completed;
        // Example: both timestamps set gives completed and not in progress; only StartedAt gives
        // in progress; a null progress gives neither.
        IsInProgress = started && !completed;
    }
}
