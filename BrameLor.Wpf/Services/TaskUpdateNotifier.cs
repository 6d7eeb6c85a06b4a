/*
 * Relays task deletions, updates, creations, file changes and unread-counter changes to
 * subscribers. Each Notify method raises its matching event synchronously on the caller's thread,
 * and does nothing when no handler is attached. The deletion and counter events carry only the
 * task id, so subscribers must look up anything else themselves.
 */
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services
{
    public class TaskUpdateNotifier : ITaskUpdateNotifier
    {
        public event Action<Guid>? TaskDeleted;
        public event Action<TaskDto>? TaskUpdated;
        public event Action<TaskDto>? TaskCreated;
        public event Action<TaskFileChangedClientModel>? TaskFileChanged;
        public event Action<Guid>? TaskUnreadCountersChanged;

        public void NotifyTaskDeleted(Guid taskId)
        {
            TaskDeleted?.Invoke(taskId);
        }

        public void NotifyTaskUpdated(TaskDto task)
        {
            TaskUpdated?.Invoke(task);
        }

        public void NotifyTaskCreated(TaskDto task)
        {
            TaskCreated?.Invoke(task);
        }

        public void NotifyTaskFileChanged(TaskFileChangedClientModel payload)
        {
            TaskFileChanged?.Invoke(payload);
        }

        public void NotifyTaskUnreadCountersChanged(Guid taskId)
        {
            TaskUnreadCountersChanged?.Invoke(taskId);
        }
    }
}
