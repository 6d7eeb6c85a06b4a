/*
 * Hosts the plan/fact timeline. On each load it takes the view model from DataContext, subscribes
 * to its Bars collection and starts loading. When bars are added or the collection is reset, it
 * scrolls the horizontal viewer so the earliest bar sits near the left edge. Ctrl plus the mouse
 * wheel changes the view model's zoom level instead of scrolling.
 */
using BrameLor.Wpf.ViewModels.Reports;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrameLor.Wpf.Views.Reports;

public partial class PlanFactTimelineView : UserControl
{
    /// <summary>
    /// The view model whose Bars collection this view is subscribed to, kept so the handler can be
    /// detached when DataContext switches to another instance.
    /// </summary>
    private PlanFactTimelineViewModel? _viewModel;

    public PlanFactTimelineView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanFactTimelineViewModel vm)
        {
            return;
        }

        // Loaded can fire more than once, so the reference check stops a second subscription to
        // the same collection. A new view model swaps the handler from the old collection to the
        // new one.
        if (!ReferenceEquals(_viewModel, vm))
        {
            if (_viewModel != null)
            {
                _viewModel.Bars.CollectionChanged -= OnBarsCollectionChanged;
            }

            _viewModel = vm;
            _viewModel.Bars.CollectionChanged += OnBarsCollectionChanged;
        }

        await vm.LoadAsync();
    }

    private void OnBarsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals and moves are ignored, so the view only scrolls when bars appear.
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
        {
            ScrollToFirstBarIfNeeded();
        }
    }

    private void ScrollToFirstBarIfNeeded()
    {
        if (_viewModel == null || _viewModel.Bars.Count == 0)
        {
            return;
        }

        // Smallest Left over all bars, which is the horizontal position of the earliest bar.
        var firstLeft = _viewModel.Bars.Min(b => b.Left);
        // Deferred to Loaded priority so layout has run and ViewportWidth reflects the new bars.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            // Scrolls only if the first bar starts past 20% of the viewport. With a 1000 px
            // viewport and firstLeft 500, the offset becomes 452, leaving a 48 px margin before
            // the bar.
            if (firstLeft > TimelineScrollViewer.ViewportWidth * 0.2)
            {
                TimelineScrollViewer.ScrollToHorizontalOffset(Math.Max(0, firstLeft - 48));
            }
        }), DispatcherPriority.Loaded);
    }

    private void TimelineScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        if (DataContext is not PlanFactTimelineViewModel vm)
        {
            return;
        }

        // Wheel up (positive Delta) lowers the zoom index by one, and wheel down raises it.
        // Handled keeps the ScrollViewer from also scrolling.
        vm.ZoomLevelIndex += e.Delta > 0 ? -1 : 1;
        e.Handled = true;
    }
}
