/*
 * Loads the timeline view model when the control loads, then restores its saved scroll offsets
 * once the dispatcher is idle. Every scroll change is written back to the view model's current
 * offsets. The mouse wheel changes the zoom level instead of scrolling, and mouse down, move and
 * up events go to a left-button and a right-button horizontal pan gesture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.ViewModels.Projects;

namespace BrameLor.Wpf.Views.Projects;

public partial class ProjectTimelineView : UserControl
{
    /// <summary>
    /// Taken from the ScrollChanged or PreviewMouseDown sender, so it stays null until one of those
    /// events has fired.
    /// </summary>
    private ScrollViewer? _timelineScrollViewer;
    private readonly RightButtonHorizontalPanGesture _rightButtonPan = new();
    private readonly LeftButtonHorizontalPanGesture _leftButtonPan = new();

    public ProjectTimelineView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is ProjectTimelineViewModel viewModel)
            {
                await viewModel.LoadAsync();
                RestoreScrollOffsetWhenIdle(viewModel);
            }
        };
    }

    private void RestoreScrollOffsetWhenIdle(ProjectTimelineViewModel viewModel)
    {
        // If no scroll event has reported the viewer yet, the saved offsets are not restored.
        if (_timelineScrollViewer is null)
            return;
        var sv = _timelineScrollViewer;
        // ApplicationIdle priority lets layout of the loaded data finish before the offsets are
        // applied.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Zero or negative offsets are skipped, since zero is already the start.
            if (viewModel.InitialHorizontalScrollOffset > 0)
                sv.ScrollToHorizontalOffset(viewModel.InitialHorizontalScrollOffset);
            if (viewModel.InitialVerticalScrollOffset > 0)
                sv.ScrollToVerticalOffset(viewModel.InitialVerticalScrollOffset);
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void TimelineScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            _timelineScrollViewer = sv;
            if (DataContext is ProjectTimelineViewModel viewModel)
            {
                viewModel.CurrentHorizontalScrollOffset = sv.HorizontalOffset;
                viewModel.CurrentVerticalScrollOffset = sv.VerticalOffset;
            }
        }
    }

    private void TimelineScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (DataContext is not ProjectTimelineViewModel viewModel)
            return;

        // Wheel up (positive Delta) lowers the index by one, and wheel down raises it.
        viewModel.ZoomLevelIndex += e.Delta > 0 ? -1 : 1;
        // Marking the event handled keeps the ScrollViewer from scrolling on the wheel.
        e.Handled = true;
    }

    private void TimelineScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            _timelineScrollViewer = sv;
            // Both gestures see every button event and decide for themselves which button to react
            // to.
            _leftButtonPan.HandlePreviewMouseDown(e, sv);
            _rightButtonPan.HandlePreviewMouseDown(e, sv);
        }
    }

    private void TimelineScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            _leftButtonPan.HandlePreviewMouseMove(e, sv);
            _rightButtonPan.HandlePreviewMouseMove(e, sv);
        }
    }

    private void TimelineScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            _leftButtonPan.HandlePreviewMouseUp(e, sv);
            // Only the right-button gesture is also given this control on mouse up.
            _rightButtonPan.HandlePreviewMouseUp(e, sv, this);
        }
    }
}
