/*
 * Code-behind that copies the contents of two password boxes into the settings view model and
 * keeps a debug console list scrolled to its newest entry. Password text is pushed on every
 * change, because PasswordBox.Password cannot be bound. While the view is loaded, it subscribes to
 * the list's ItemsSource collection-change events, and it unsubscribes on unload. Each added
 * message scrolls the list's inner ScrollViewer, which is found by searching the visual tree.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Mirrors the IMAP password box into the view model on each keystroke, but only when the data
    /// context is a SettingsViewModel.
    /// </summary>
    private void ImapPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.ImapPassword = ImapPasswordBox.Password;
        }
    }

    private void SmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.SmtpPassword = SmtpPasswordBox.Password;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only an observable ItemsSource can report additions. Otherwise auto-scroll is silently
        // disabled.
        if (DebugConsoleListBox.ItemsSource is INotifyCollectionChanged observable)
            observable.CollectionChanged += OnDebugMessagesCollectionChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaches from whatever ItemsSource is set at unload time, so that the collection no
        // longer calls into this view.
        if (DebugConsoleListBox.ItemsSource is INotifyCollectionChanged observable)
            observable.CollectionChanged -= OnDebugMessagesCollectionChanged;
    }

    private void OnDebugMessagesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals, resets and moves leave the scroll position alone.
        if (e.Action != NotifyCollectionChangedAction.Add)
            return;

        FindVisualChild<ScrollViewer>(DebugConsoleListBox)?.ScrollToEnd();
    }

    /// <summary>
    /// Depth-first, pre-order search: a child matching T is returned before its descendants and
    /// later siblings are checked. Returns null when no element of type T exists below parent.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            var nested = FindVisualChild<T>(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }
}
