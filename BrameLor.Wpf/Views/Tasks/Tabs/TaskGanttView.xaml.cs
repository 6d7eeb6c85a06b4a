/*
 * Code-behind for the task Gantt tab. It loads the view model's data whenever the control is
 * loaded, and turns the mouse wheel over the timeline into zoom steps. It forwards the timeline's
 * mouse down, move and up events to two horizontal pan gestures. Both gesture objects receive
 * every such event, the left-button one first.
 */
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.ViewModels.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrameLor.Wpf.Views.Tasks.Tabs;

public partial class TaskGanttView : UserControl
{
    /// <summary>
    /// One instance of each gesture lives as long as the view, so anything it tracks between press,
    /// move and release carries across events.
    /// </summary>
    private readonly RightButtonHorizontalPanGesture _rightButtonPan = new();
    private readonly LeftButtonHorizontalPanGesture _leftButtonPan = new();

    public TaskGanttView()
    {
        InitializeComponent();
        // Subscribed in code, so loading runs on every Loaded event, including when the control is
        // re-added to the visual tree.
        Loaded += async (_, _) =>
        {
            if (DataContext is TaskGanttViewModel vm)
            {
                await vm.LoadAsync();
            }
        };
    }

    private void TimelineHorizontalScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (DataContext is not TaskGanttViewModel vm)
        {
            return;
        }

        // Unlike the plan/fact timeline, no Ctrl key is needed: any wheel turn zooms, positive
        // Delta lowers the index, and Handled blocks normal scrolling.
        vm.ZoomLevelIndex += e.Delta > 0 ? -1 : 1;
        e.Handled = true;
    }

    /// <summary>
    /// Non-ScrollViewer senders are ignored here and in the move and up handlers.
    /// </summary>
    private void TimelineHorizontalScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            _leftButtonPan.HandlePreviewMouseDown(e, scrollViewer);
            _rightButtonPan.HandlePreviewMouseDown(e, scrollViewer);
        }
    }

    private void TimelineHorizontalScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            _leftButtonPan.HandlePreviewMouseMove(e, scrollViewer);
            _rightButtonPan.HandlePreviewMouseMove(e, scrollViewer);
        }
    }

    private void TimelineHorizontalScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            _leftButtonPan.HandlePreviewMouseUp(e, scrollViewer);
            // Only the right-button gesture is also given this view on release.
            _rightButtonPan.HandlePreviewMouseUp(e, scrollViewer, this);
        }
    }
}
