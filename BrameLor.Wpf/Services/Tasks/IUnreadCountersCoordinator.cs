namespace BrameLor.Wpf.Services.Tasks;

/// <summary>
/// Gathers requests to refresh tasks' unread counters, reads them in one call, and hands the fresh
/// counters to every task list.
/// </summary>
public interface IUnreadCountersCoordinator
{
    /// <summary>Raised on the UI thread with the counters read for the requested tasks.</summary>
    event Action<IReadOnlyCollection<TaskUnreadCountersModel>>? CountersUpdated;

    void RequestRefresh(Guid taskId);
}
