/*
 * Keeps a comment list pinned to its newest entry and loads older comments when the user scrolls
 * near the top. The current TaskCommentsViewModel is tracked in _boundVm, and its change events
 * drive scrolling. Whenever comments are replaced, loading older comments is disabled, the viewer
 * scrolls to the end after layout, and loading is enabled again only afterwards. This stops the
 * initial top position from starting a load by itself. When older comments are prepended, the
 * offset shifts by the added height so the visible content stays put.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views;

public partial class TaskCommentsView : UserControl
{
    /// <summary>
    /// Distance in pixels from the top that counts as being at the top, both for starting a load
    /// and for the settle check.
    /// </summary>
    private const double LoadOlderTopThresholdPx = 40d;

    /// <summary>
    /// View model whose events are currently subscribed. It is kept so the handlers can be detached
    /// when DataContext changes.
    /// </summary>
    private TaskCommentsViewModel? _boundVm;

    public TaskCommentsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (CommentsScrollViewer is not null)
            CommentsScrollViewer.ScrollChanged += OnCommentsScrollChanged;

        ScrollCommentsToEnd();
        ScheduleEnableLoadOlderAfterSettle();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model first so it no longer drives this view.
        if (_boundVm is not null)
        {
            _boundVm.CommentsChanged -= OnCommentsChanged;
            _boundVm.OlderCommentsPrepended -= OnOlderCommentsPrepended;
            _boundVm = null;
        }

        if (e.NewValue is TaskCommentsViewModel vm)
        {
            _boundVm = vm;
            vm.CommentsChanged += OnCommentsChanged;
            vm.OlderCommentsPrepended += OnOlderCommentsPrepended;
            // Loading is blocked until scrolling settles. ScrollToEnd is queued at Loaded priority
            // so that it runs after the new content is laid out.
            vm.LoadOlderEnabled = false;
            Dispatcher.BeginInvoke(new Action(ScrollCommentsToEnd), DispatcherPriority.Loaded);
            ScheduleEnableLoadOlderAfterSettle();
        }
    }

    private void OnCommentsChanged()
    {
        if (_boundVm is not null)
            _boundVm.LoadOlderEnabled = false;

        // Background priority runs after layout and render, so ScrollToEnd sees the extent of the
        // new comments.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ScrollCommentsToEnd();
            ScheduleEnableLoadOlderAfterSettle();
        }), DispatcherPriority.Background);
    }

    private void OnOlderCommentsPrepended(int prependedCount)
    {
        if (CommentsScrollViewer is null || prependedCount <= 0)
            return;

        var sv = CommentsScrollViewer;
        // The offset and extent are captured before the new items are laid out. Example: offset
        // 10, old extent 1000, new extent 1600 gives a delta of 600 and a new offset of 610, which
        // keeps the same comment in view.
        var oldOffset = sv.VerticalOffset;
        var oldExtent = sv.ExtentHeight;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            sv.UpdateLayout();
            var delta = sv.ExtentHeight - oldExtent;
            if (delta > 0)
                sv.ScrollToVerticalOffset(oldOffset + delta);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>Подгрузка более старых комментариев (вызывается на <c>ScrollChanged</c> ScrollViewer).</summary>
    private void OnCommentsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_boundVm is null || CommentsScrollViewer is null)
            return;

        // No load runs while it is disabled, when no older comments remain, or while a load is
        // already in progress.
        if (!_boundVm.LoadOlderEnabled || !_boundVm.HasMoreOlder || _boundVm.IsLoadingOlder)
            return;

        if (CommentsScrollViewer.VerticalOffset > LoadOlderTopThresholdPx)
            return;

        // The returned task is not awaited, so the scroll handler returns immediately.
        _boundVm.LoadOlderCommentsAsync();
    }

    /// <summary>
    /// После layout: если контент прокручивается, а viewer у верха — сначала прокручиваем до низа и только потом разрешаем подгрузку,
    /// иначе отложенная подгрузка может «сама» стартовать при первом открытии задачи.
    /// </summary>
    private void ScheduleEnableLoadOlderAfterSettle()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_boundVm is null || CommentsScrollViewer is null)
                return;

            var sv = CommentsScrollViewer;
            var atTop = sv.VerticalOffset <= LoadOlderTopThresholdPx;
            // A 1 px tolerance keeps rounding from counting as scrollable content. Example: extent
            // 800.5 with viewport 800 is not scrollable.
            var hasAbove = sv.ExtentHeight > sv.ViewportHeight + 1;

            // With nothing to scroll, or with the viewer already away from the top, no load can
            // start by itself, so loading is enabled at once.
            if (!hasAbove || !atTop)
            {
                _boundVm.LoadOlderEnabled = true;
                return;
            }

            // Scrollable content still sits at the top. After another idle pass, scroll to the end
            // and only then enable loading.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_boundVm is null || CommentsScrollViewer is null)
                    return;

                ScrollCommentsToEnd();
                _boundVm.LoadOlderEnabled = true;
            }), DispatcherPriority.ContextIdle);
        }), DispatcherPriority.ContextIdle);
    }

    private void ScrollCommentsToEnd()
    {
        CommentsScrollViewer?.ScrollToEnd();
    }

    /// <summary>Enter — отправить комментарий; Shift+Enter — новая строка.</summary>
    private void NewCommentTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter is always marked handled, so no newline is inserted even when the command
        // cannot execute. Shift+Enter falls through to the text box.
        if (e.Key != Key.Enter)
            return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;

        e.Handled = true;
        if (DataContext is TaskCommentsViewModel vm && vm.AddCommentCommand.CanExecute(null))
            vm.AddCommentCommand.Execute(null);
    }
}
