using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.ViewModels.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrameLor.Wpf.Views.Tasks.Tabs;

/// <summary>
/// The board tab: a column per status. A card dragged onto another column moves the task there;
/// a click on a card opens it. The board pans sideways with either mouse button on its background.
/// </summary>
public partial class TaskBoardView : UserControl
{
    /// <summary>
    /// Each button's pan keeps its own drag state, so the two gestures need separate instances.
    /// </summary>
    private readonly RightButtonHorizontalPanGesture _rightButtonPan = new();
    private readonly LeftButtonHorizontalPanGesture _leftButtonPan = new();
    /// <summary>
    /// Set on a card press and cleared when a drag starts or a click completes; null means no press
    /// is pending, so a stray move or release does nothing.
    /// </summary>
    private Point? _cardPressPoint;

    public TaskBoardView()
    {
        InitializeComponent();
    }

    private void BoardScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            _leftButtonPan.HandlePreviewMouseDown(e, scrollViewer);
            _rightButtonPan.HandlePreviewMouseDown(e, scrollViewer);
        }
    }

    private void BoardScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            _leftButtonPan.HandlePreviewMouseMove(e, scrollViewer);
            _rightButtonPan.HandlePreviewMouseMove(e, scrollViewer);
        }
    }

    private void BoardScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            _leftButtonPan.HandlePreviewMouseUp(e, scrollViewer);
            _rightButtonPan.HandlePreviewMouseUp(e, scrollViewer, this);
        }
    }

    /// <summary>
    /// Measured against the view, as in Card_MouseMove, so the two points can be subtracted.
    /// </summary>
    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _cardPressPoint = e.GetPosition(this);

    /// <summary>A press that moves past the system drag distance starts dragging the card.</summary>
    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (_cardPressPoint is not { } start || e.LeftButton != MouseButtonState.Pressed
            || sender is not FrameworkElement { DataContext: TaskBoardCardModel card } element)
            return;

        var delta = e.GetPosition(this) - start;
        // A drag starts once either axis reaches its distance: with a distance of 4, a move of (3,
        // 3) stays a click, but (4, 0) drags.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // Cleared before DoDragDrop, which blocks until the drop, so the release that ends a drag
        // is not taken as a click.
        _cardPressPoint = null;
        DragDrop.DoDragDrop(element, card, DragDropEffects.Move);
    }

    /// <summary>A press released without a drag is a click: the task opens.</summary>
    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_cardPressPoint is null || sender is not FrameworkElement { DataContext: TaskBoardCardModel card })
            return;

        _cardPressPoint = null;
        if (DataContext is TaskBoardViewModel vm)
            vm.OpenTaskDetailCommand.Execute(card);
    }

    private void Column_DragOver(object sender, DragEventArgs e)
    {
        // Only cards are accepted; any other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(typeof(TaskBoardCardModel)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Column_Drop(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TaskBoardColumn column }
            && e.Data.GetData(typeof(TaskBoardCardModel)) is TaskBoardCardModel card
            && DataContext is TaskBoardViewModel vm)
        {
            vm.MoveCardCommand.Execute(new TaskBoardMoveRequest(card, column.StatusId));
        }
        // Marked handled even when nothing moved, so the drop goes no further.
        e.Handled = true;
    }
}
