/*
 * Tells a right-button click apart from a right-button drag over a ScrollViewer. Only a plain
 * click triggers back navigation. The caller forwards the ScrollViewer's preview down, move and up
 * events in order to one instance, and the instance keeps the gesture state between those calls in
 * its fields. A press starts tracking and captures the mouse. Movement past the threshold marks
 * the gesture as a drag. The release clears the state, frees the capture and, if there was no
 * drag, asks MainViewModel to go back. The code itself never scrolls anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.Helpers;

/// <summary>
/// ПКМ (без перетаскивания): назад в истории навигации.
/// ПКМ + перетаскивание: жест поглощается, «назад» не выполняется.
/// </summary>
internal sealed class RightButtonHorizontalPanGesture
{
    /// <summary>
    /// Either axis alone can reach the threshold, and the test is inclusive. For example, moving 3
    /// px in X and 5 px in Y counts as a drag.
    /// </summary>
    private const double PanThresholdPixels = 5d;

    private bool _isActive;
    private bool _didMove;
    private Point _startPoint;

    public bool HandlePreviewMouseDown(MouseButtonEventArgs e, ScrollViewer scrollViewer)
    {
        if (e.ChangedButton != MouseButton.Right)
        {
            return false;
        }

        // A right-click on the scrollbar, its thumb or its arrow buttons is left alone, so the
        // gesture neither captures the mouse nor navigates back.
        if (ScrollViewerPanTargets.IsScrollBarChrome(e.OriginalSource as DependencyObject))
        {
            return false;
        }

        _isActive = true;
        _didMove = false;
        _startPoint = e.GetPosition(scrollViewer);
        // Capturing the mouse makes sure the matching mouse-up reaches this ScrollViewer even if
        // the pointer has left it.
        scrollViewer.CaptureMouse();
        e.Handled = true;
        return true;
    }

    public bool HandlePreviewMouseMove(MouseEventArgs e, ScrollViewer scrollViewer)
    {
        if (!_isActive)
        {
            return false;
        }

        var point = e.GetPosition(scrollViewer);
        var deltaX = point.X - _startPoint.X;
        var deltaY = point.Y - _startPoint.Y;

        // Once the drag flag is set it stays set until mouse-up. Moving back toward the start
        // point does not turn the gesture into a click again.
        if (!_didMove)
        {
            if (Math.Abs(deltaX) >= PanThresholdPixels
                || Math.Abs(deltaY) >= PanThresholdPixels)
            {
                _didMove = true;
            }
        }

        if (_didMove)
        {
            e.Handled = true;
            return true;
        }

        // Moves below the threshold are not marked handled, so children still see them.
        return false;
    }

    public bool HandlePreviewMouseUp(
        MouseButtonEventArgs e,
        ScrollViewer scrollViewer,
        DependencyObject navigationContext)
    {
        // A release of another button, or a right-button release with no press tracked here, is
        // ignored.
        if (e.ChangedButton != MouseButton.Right || !_isActive)
        {
            return false;
        }

        // The decision is read before the flags are reset, because the reset would otherwise erase
        // it.
        var shouldGoBack = !_didMove;

        _isActive = false;
        _didMove = false;

        if (scrollViewer.IsMouseCaptured)
        {
            scrollViewer.ReleaseMouseCapture();
        }

        if (shouldGoBack)
        {
            TryNavigateBack(navigationContext, e.OriginalSource as DependencyObject);
        }

        // The right-button release is consumed whether or not back navigation ran, so a drag also
        // swallows it.
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Each check can silently cancel navigation. Sources that NavigationInputTargets suppresses
    /// are skipped. The preference is honoured only when the service resolves, so a missing service
    /// still allows back navigation. The window's DataContext must be MainViewModel, and
    /// GoBackCommand must allow execution.
    /// </summary>
    private static void TryNavigateBack(DependencyObject context, DependencyObject? clickSource)
    {
        if (NavigationInputTargets.ShouldSuppressMouseNavigation(clickSource))
        {
            return;
        }

        var navigationPreferences = (System.Windows.Application.Current as App)?.Services
            .GetService(typeof(INavigationPreferences)) as INavigationPreferences;
        if (navigationPreferences is not null
            && !navigationPreferences.RightClickBackEnabled)
        {
            return;
        }

        var window = Window.GetWindow(context);
        if (window?.DataContext is not BrameLor.Wpf.ViewModels.MainViewModel mainViewModel)
        {
            return;
        }

        if (mainViewModel.GoBackCommand.CanExecute(null))
        {
            mainViewModel.GoBackCommand.Execute(null);
        }
    }
}
