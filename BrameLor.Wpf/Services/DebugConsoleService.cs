/*
 * Collects debug messages into an observable list, capped at 500, that a window can bind to, and
 * runs every change on the WPF dispatcher thread. Without a running dispatcher, messages are only
 * logged and are not stored.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using BrameLor.Wpf.Models;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Сервис отладочной консоли: сбор сообщений для отображения в окне.
/// </summary>
public sealed class DebugConsoleService : IDebugConsoleService
{
    private const int MaxMessages = 500;
    private readonly ILogger<DebugConsoleService> _logger;

    public ObservableCollection<DebugMessage> Messages { get; } = new();

    public event EventHandler<DebugMessage>? MessageAdded;

    public DebugConsoleService(ILogger<DebugConsoleService> logger)
    {
        _logger = logger;
    }

    public void AddMessage(DebugMessageCategory category, string text)
    {
        var message = new DebugMessage { Category = category, Text = text };
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            _logger.LogDebug("DebugConsole (no dispatcher): [{Category}] {Text}", category, text);
            return;
        }

        // Invoke blocks the caller until the UI thread has added the message. When the 501st
        // message arrives the oldest is dropped, so the list stays at 500.
        dispatcher.Invoke(() =>
        {
            Messages.Add(message);
            while (Messages.Count > MaxMessages)
                Messages.RemoveAt(0);
        });
        // Raised on the caller's thread after the add, not on the UI thread, and not at all when
        // the message was only logged.
        MessageAdded?.Invoke(this, message);
    }

    public void Clear()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
            return;
        dispatcher.Invoke(() => Messages.Clear());
    }
}
