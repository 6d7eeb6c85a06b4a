using System.Threading.Tasks;

namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Примечание: активная задача не определяется простым сравнением snapshot.Status.
/// "Done" означает "последнее действие было a Done"-событие (финиш), а не
/// "работа на паузе". Чтобы не нарушить инвариант "время считается только по
/// активной задаче", дополнительно проверяем актуальный статус в БД через
/// ITaskService.IsTaskActiveAsync — это также закрывает состояние "задачу удалили/
/// переназначили другому пользователю между событиями".
/// </summary>
public sealed class ActiveTaskResolver : IActiveTaskResolver
{
    private readonly IUserTaskActivityTracker _userTracker;
    private readonly ITaskService _taskService;

    public ActiveTaskResolver(IUserTaskActivityTracker userTracker, ITaskService taskService)
    {
        _userTracker = userTracker;
        _taskService = taskService;
    }

    /// <summary>
    /// Returns null when there is no last task, or when the task service no longer reports that
    /// task as active. The tracker's snapshot status alone is never trusted.
    /// </summary>
    public async Task<Guid?> ResolveActiveTaskAsync()
    {
        var snapshot = _userTracker.GetLastTask();
        if (snapshot is null)
        {
            return null;
        }

        // ConfigureAwait(false) means the continuation does not need the WPF dispatcher, so
        // callers that block on this method do not deadlock.
        var isActive = await IsTaskActiveAsync(snapshot.TaskId).ConfigureAwait(false);
        return isActive ? snapshot.TaskId : null;
    }

    public Task<bool> IsTaskActiveAsync(Guid taskId)
    {
        return _taskService.IsTaskActiveAsync(taskId);
    }
}
