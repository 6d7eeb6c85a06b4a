/*
 * Code-behind for the chat screen. It keeps the message scroll viewer at the bottom when that
 * fits, asks the view model for older messages when the user scrolls near the top, and keeps the
 * visible messages in place after older ones are inserted above. It also drives mention
 * autocomplete and sending from the input box. The bound view model's LoadOlderEnabled flag is the
 * shared gate. It is switched off whenever the DataContext or the message list changes, and it is
 * switched back on only by ScheduleEnableLoadOlderAfterSettle after layout has settled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.ViewModels;
using BrameLor.Wpf.ViewModels.Communication;
using BrameLor.Wpf.Helpers;

namespace BrameLor.Wpf.Views.Communication;

public partial class ChatView
{
    /// <summary>
    /// Pixels from the bottom within which a newly added message still scrolls the view to the end.
    /// </summary>
    private const double AutoScrollThreshold = 50;
    /// <summary>
    /// Offset in pixels from the top at which scrolling requests older messages. The settle check
    /// uses the same offset.
    /// </summary>
    private const double LoadOlderTopThresholdPx = 40;
    /// <summary>
    /// View model whose events are currently attached. It is kept so the handlers can be detached
    /// when the DataContext changes.
    /// </summary>
    private ChatViewModel? _boundVm;
    /// <summary>
    /// Loaded can be raised more than once, so this flag keeps OnChatScrollChanged from being
    /// attached twice.
    /// </summary>
    private bool _scrollChangedSubscribed;

    public ChatView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        EnsureScrollChangedSubscribed();
        ScrollMessagesToEnd();
        ScheduleEnableLoadOlderAfterSettle();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches from the previous view model first, so it no longer drives this view.
        if (_boundVm != null)
        {
            _boundVm.Messages.CollectionChanged -= OnMessagesCollectionChanged;
            _boundVm.MessageInputFocusRequested -= OnMessageInputFocusRequested;
            _boundVm.MessagesChanged -= OnMessagesChanged;
            _boundVm.OlderMessagesPrepended -= OnOlderMessagesPrepended;
            _boundVm = null;
        }

        if (e.NewValue is ChatViewModel vm)
        {
            _boundVm = vm;
            vm.Messages.CollectionChanged += OnMessagesCollectionChanged;
            vm.MessageInputFocusRequested += OnMessageInputFocusRequested;
            vm.MessagesChanged += OnMessagesChanged;
            vm.OlderMessagesPrepended += OnOlderMessagesPrepended;
            // Loading is blocked until layout settles. Otherwise the initial offset of 0 would
            // count as near the top and start a load at once.
            vm.LoadOlderEnabled = false;
            // The call is deferred to Loaded priority so the items are laid out before scrolling.
            Dispatcher.BeginInvoke(ScrollMessagesToEnd, DispatcherPriority.Loaded);
            ScheduleEnableLoadOlderAfterSettle();
        }
    }

    private void OnMessageInputFocusRequested(object? sender, EventArgs e)
    {
        FocusMessageInput();
    }

    /// <summary>После смены списка — блокируем догрузку старых и прокручиваем к последнему сообщению.</summary>
    private void OnMessagesChanged()
    {
        // The gate is closed before the deferred scroll, so ScrollChanged events raised while the
        // list is replaced cannot request older messages.
        if (_boundVm != null)
            _boundVm.LoadOlderEnabled = false;

        Dispatcher.BeginInvoke(() =>
        {
            ScrollMessagesToEnd();
            ScheduleEnableLoadOlderAfterSettle();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps the same messages on screen after older ones are inserted above them. The offset and
    /// extent are captured now, and the offset is shifted by the extent's growth after layout. For
    /// example, offset 20 and extent 1000, growing to extent 1600, gives a delta of 600 and a new
    /// offset of 620.
    /// </summary>
    private void OnOlderMessagesPrepended(int prependedCount)
    {
        if (ChatScrollViewer == null || prependedCount <= 0)
            return;

        var sv = ChatScrollViewer;
        var oldOffset = sv.VerticalOffset;
        var oldExtent = sv.ExtentHeight;

        Dispatcher.BeginInvoke(() =>
        {
            // Forces layout so ExtentHeight includes the inserted items.
            sv.UpdateLayout();

            var delta = sv.ExtentHeight - oldExtent;
            // If the extent did not grow, the position is left unchanged.
            if (delta > 0)
                sv.ScrollToVerticalOffset(oldOffset + delta);
        }, DispatcherPriority.Loaded);
    }

    private void OnMessagesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            return;

        // Авто-скролл к низу только если пользователь уже находится у низа истории
        // (не дальше ~50px); при чтении старых сообщений позиция не меняется.
        var sv = ChatScrollViewer;
        if (sv == null)
            return;

        // This is measured before the new item is laid out. For example, extent 2000, offset 1400
        // and viewport 560 give a distance of 40, which is within 50, so the view scrolls to the
        // end.
        var distanceFromBottom = sv.ExtentHeight - (sv.VerticalOffset + sv.ViewportHeight);
        if (distanceFromBottom <= AutoScrollThreshold)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                sv.ScrollToEnd();
            }));
        }
    }

    private void OnChatScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_boundVm == null || ChatScrollViewer == null)
            return;

        // The IsLoadingMore check stops repeated scroll events near the top from starting
        // overlapping loads.
        if (!_boundVm.LoadOlderEnabled || !_boundVm.HasMoreMessages || _boundVm.IsLoadingMore)
            return;

        // Не дожидаемся нулевого offset: подгружаем чуть раньше, ~40px от верха.
        if (ChatScrollViewer.VerticalOffset <= LoadOlderTopThresholdPx)
            _ = _boundVm.LoadMoreMessagesAsync();
    }

    /// <summary>Включает догрузку старых только после layout при наличии скролла (без «мгновенного» триггера на пустом viewport).</summary>
    private void ScheduleEnableLoadOlderAfterSettle()
    {
        // ContextIdle runs after layout and rendering, so the extent and offset read here reflect
        // the current content.
        Dispatcher.BeginInvoke(() =>
        {
            if (_boundVm == null || ChatScrollViewer == null)
                return;

            var sv = ChatScrollViewer;
            // A 1px tolerance absorbs rounding. If the content fits the viewport, loading is
            // enabled directly.
            var scrollableVertical = sv.ExtentHeight > sv.ViewportHeight + 1;
            var nearTop = sv.VerticalOffset <= LoadOlderTopThresholdPx;

            // Content that can scroll but is still near the top means the earlier scroll to the
            // end has not applied yet. Enabling now would start a load on the next scroll event.
            if (scrollableVertical && nearTop)
            {
                // Позиция ещё у верха — сначала прокручиваем к низу, затем включаем догрузку.
                Dispatcher.BeginInvoke(() =>
                {
                    // Checked again because the view model can be detached between the two
                    // dispatches.
                    if (_boundVm == null || ChatScrollViewer == null)
                        return;
                    ScrollMessagesToEnd();
                    _boundVm.LoadOlderEnabled = true;
                }, DispatcherPriority.ContextIdle);
            }
            else
                _boundVm.LoadOlderEnabled = true;
        }, DispatcherPriority.ContextIdle);
    }

    private void ScrollMessagesToEnd()
    {
        ChatScrollViewer?.ScrollToEnd();
    }

    private void EnsureScrollChangedSubscribed()
    {
        if (_scrollChangedSubscribed || ChatScrollViewer == null)
            return;

        ChatScrollViewer.ScrollChanged += OnChatScrollChanged;
        _scrollChangedSubscribed = true;
    }

    // === Mention autocomplete ===

    private void MessageInputBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb || DataContext is not ChatViewModel vm)
            return;

        // The view model decides from the text and caret position whether the mention popup is
        // shown.
        vm.SyncMentionPopupFromView(tb.Text, tb.CaretIndex);
    }

    private void MessageInputBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb || DataContext is not ChatViewModel vm)
            return;

        // While the popup has suggestions, navigation keys, Tab, Enter and Escape act on it
        // instead of on the text.
        if (vm.IsMentionPopupOpen && vm.MentionSuggestions.Count > 0)
        {
            if (e.Key == Key.Down)
            {
                vm.MoveMentionSelection(1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up)
            {
                vm.MoveMentionSelection(-1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Tab || e.Key == Key.Enter)
            {
                // With no selection the first suggestion is used. For example,
                // SelectedMentionIndex -1 gives idx 0.
                var idx = vm.SelectedMentionIndex >= 0 ? vm.SelectedMentionIndex : 0;
                if (idx >= 0 && idx < vm.MentionSuggestions.Count)
                {
                    ApplyMention(tb, vm, vm.MentionSuggestions[idx]);
                    e.Handled = true;
                }
                // With suggestions present, Tab or Enter returns here even when nothing is
                // applied. Enter therefore never reaches the send path while the popup has
                // suggestions.
                return;
            }
            if (e.Key == Key.Escape)
            {
                vm.IsMentionPopupOpen = false;
                e.Handled = true;
                return;
            }
        }

        // Обычный Enter — отправляем сообщение; Shift+Enter — перенос строки.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // If the command cannot execute, the key is left unhandled.
            if (vm.SendMessageCommand.CanExecute(null))
            {
                vm.SendMessageCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void MentionListBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListBox || DataContext is not ChatViewModel vm)
            return;

        // Enter inside the suggestion list inserts the currently selected member into the input
        // box.
        if (e.Key == Key.Enter && vm.SelectedMentionIndex >= 0 && vm.SelectedMentionIndex < vm.MentionSuggestions.Count
            && MessageInputBox != null)
        {
            ApplyMention(MessageInputBox, vm, vm.MentionSuggestions[vm.SelectedMentionIndex]);
            e.Handled = true;
        }
    }

    private void MentionListBox_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox lb || DataContext is not ChatViewModel vm || MessageInputBox == null)
            return;

        // Only a selected ProjectMemberModel is inserted. A click that leaves no such selection
        // does nothing.
        if (lb.SelectedItem is not ProjectMemberModel member)
            return;

        ApplyMention(MessageInputBox, vm, member);
        e.Handled = true;
    }

    private static void ApplyMention(TextBox tb, ChatViewModel vm, ProjectMemberModel member)
    {
        // The view model computes the new text and caret position. If it declines the pick,
        // nothing changes.
        if (!vm.TryApplyMentionPick(member, tb.Text, tb.CaretIndex, out var newText, out var newCaret))
            return;

        vm.MessageInput = newText;
        vm.IsMentionPopupOpen = false;

        // The caret position refers to newText and is applied after the current handler returns.
        tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            tb.CaretIndex = newCaret;
            tb.Focus();
        }));
    }

    /// <summary>После смены вкладки / перехода в Чат — фокус в поле ввода (DataContext ещё может быть ChatViewModel).</summary>
    internal void FocusMessageInput()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (MessageInputBox == null)
                return;

            MessageInputBox.Focus();
            // Places the caret at the end of the text, or at 0 when Text is null.
            MessageInputBox.CaretIndex = MessageInputBox.Text?.Length ?? 0;
        }));
    }
}
