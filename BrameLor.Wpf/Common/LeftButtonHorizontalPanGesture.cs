/*
 * Turns a left-button drag into horizontal scrolling of a ScrollViewer: the owner forwards its
 * preview mouse down, move and up events to the matching handlers in that order, and the fields
 * carry the press point and starting offset between those calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// Горизонтальная прокрутка <see cref="ScrollViewer"/> левой кнопкой мыши по фону полосы (как на вкладке задачи).
/// </summary>
internal sealed class LeftButtonHorizontalPanGesture
{
    private const double PanThresholdPixels = 5;

    private bool _isActive;
    private bool _didMove;
    private Point _startPoint;
    private double _startHorizontalOffset;

    /// <summary>
    /// Начало жеста в PreviewMouseDown. Возвращает false, если источник — интерактивный дочерний элемент.
    /// </summary>
    public bool HandlePreviewMouseDown(MouseButtonEventArgs e, ScrollViewer scrollViewer)
    {
        if (e.ChangedButton != MouseButton.Left)
            return false;

        // Presses that start on a child ScrollViewerPanTargets defers to stay unhandled, so that
        // child keeps its own behaviour.
        if (ScrollViewerPanTargets.ShouldDeferToChildInteraction(e.OriginalSource as DependencyObject))
            return false;

        _isActive = true;
        _didMove = false;
        _startPoint = e.GetPosition(scrollViewer);
        _startHorizontalOffset = scrollViewer.HorizontalOffset;
        scrollViewer.CaptureMouse();
        e.Handled = true;
        return true;
    }

    public bool HandlePreviewMouseMove(MouseEventArgs e, ScrollViewer scrollViewer)
    {
        if (!_isActive)
            return false;

        var position = e.GetPosition(scrollViewer);
        var deltaX = position.X - _startPoint.X;
        var deltaY = position.Y - _startPoint.Y;
        if (!_didMove)
        {
            // Both axes must stay under 5 px to count as still; once either reaches it, _didMove
            // latches and every later move pans.
            if (Math.Abs(deltaX) < PanThresholdPixels && Math.Abs(deltaY) < PanThresholdPixels)
                return false;

            _didMove = true;
        }

        // The offset moves opposite to the drag: from 200, dragging 50 px right gives 150, and
        // dragging 300 px right clamps at 0.
        scrollViewer.ScrollToHorizontalOffset(Math.Max(0, _startHorizontalOffset - deltaX));
        e.Handled = true;
        return true;
    }

    public bool HandlePreviewMouseUp(MouseButtonEventArgs e, ScrollViewer scrollViewer)
    {
        if (e.ChangedButton != MouseButton.Left || !_isActive)
            return false;

        _isActive = false;
        _didMove = false;
        if (scrollViewer.IsMouseCaptured)
            scrollViewer.ReleaseMouseCapture();

        e.Handled = true;
        return true;
    }
}
