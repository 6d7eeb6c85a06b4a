using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.Tasks;

/// <summary>
/// Requests made within a short window (a burst of SignalR events, several screens asking for the
/// same task) are read with a single unread-counters call.
/// </summary>
public sealed class UnreadCountersCoordinator : IUnreadCountersCoordinator
{
    private static readonly TimeSpan BatchWindow = TimeSpan.FromMilliseconds(300);

    private readonly Func<ITaskService> _taskServiceFactory;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly ILogger<UnreadCountersCoordinator> _logger;
    private readonly object _lock = new();
    private readonly HashSet<Guid> _pending = new();
    private bool _flushScheduled;

    public UnreadCountersCoordinator(
        Func<ITaskService> taskServiceFactory,
        IUiDispatcher uiDispatcher,
        ILogger<UnreadCountersCoordinator> logger)
    {
        _taskServiceFactory = taskServiceFactory;
        _uiDispatcher = uiDispatcher;
        _logger = logger;
    }

    public event Action<IReadOnlyCollection<TaskUnreadCountersModel>>? CountersUpdated;

    public void RequestRefresh(Guid taskId)
    {
        lock (_lock)
        {
            _pending.Add(taskId);
            if (_flushScheduled)
                return;
            _flushScheduled = true;
        }

        _ = FlushAfterWindowAsync();
    }

    private async Task FlushAfterWindowAsync()
    {
        await Task.Delay(BatchWindow).ConfigureAwait(false);

        Guid[] taskIds;
        lock (_lock)
        {
            taskIds = _pending.ToArray();
            _pending.Clear();
            _flushScheduled = false;
        }

        try
        {
            var counters = await _taskServiceFactory().GetTasksUnreadCountersAsync(taskIds).ConfigureAwait(false);
            if (counters.Count > 0)
                _uiDispatcher.Invoke(() => CountersUpdated?.Invoke(counters));
        }
        catch (Exception ex)
        {
            // The counters stay as they were; the next change asks again.
            _logger.LogDebug(ex, "Не удалось обновить счётчики непрочитанного для {Count} задач", taskIds.Length);
        }
    }
}
