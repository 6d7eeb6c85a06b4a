/*
 * Broadcasts task changes within the client. Each of the five Notify methods pairs with the event
 * of the same name. Deletion and unread-counter changes carry only the task id, while create and
 * update carry the TaskDto, and file changes carry their own payload model.
 */
using System;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services;

public interface ITaskUpdateNotifier
{
    event Action<Guid>? TaskDeleted;
    event Action<TaskDto>? TaskUpdated;
    event Action<TaskDto>? TaskCreated;
    event Action<TaskFileChangedClientModel>? TaskFileChanged;
    event Action<Guid>? TaskUnreadCountersChanged;

    void NotifyTaskDeleted(Guid taskId);
    void NotifyTaskUpdated(TaskDto task);
    void NotifyTaskCreated(TaskDto task);
    void NotifyTaskFileChanged(TaskFileChangedClientModel payload);
    void NotifyTaskUnreadCountersChanged(Guid taskId);
}
