/*
 * Task operations. It covers per-project and personal task lists, and creates and updates tasks
 * through application-layer command objects. It also handles per-assignee completion, unread
 * counters, viewed sections and file attachments.
 */
using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services;

public interface ITaskService
{
    Task<IReadOnlyCollection<TaskDto>> GetTasksByProjectAsync(Guid projectId);
    Task<TaskDto?> GetTaskByIdAsync(Guid taskId);
    Task<bool> IsTaskActiveAsync(Guid taskId);
    Task<TaskDto> CreateTaskAsync(CreateTaskCommand command);
    Task UpdateTaskAsync(UpdateTaskCommand command);
    Task DeleteTaskAsync(Guid taskId);
    /// <summary>
    /// Returns the updated TaskDto, as do both completion setters.
    /// </summary>
    Task<TaskDto> RecordAssigneeTaskOpenedAsync(Guid taskId);
    Task<TaskDto> SetAssigneeCompletionAsync(Guid taskId, bool isCompleted);
    /// <summary>
    /// Unlike SetAssigneeCompletionAsync, this names the assignee explicitly by numeric user id.
    /// </summary>
    Task<TaskDto> SetAssigneeCompletionForUserAsync(Guid taskId, long assigneeUserId, bool isCompleted);
    Task<TasksStatisticsModel> GetTasksStatisticsAsync();
    Task<IReadOnlyCollection<TaskDto>> GetMyTasksAsync();
    Task<IReadOnlyCollection<TaskTimelineItemModel>> GetMyTasksTimelineAsync();
    /// <summary>
    /// Counters for a whole batch of task ids come back from one call.
    /// </summary>
    Task<IReadOnlyCollection<TaskUnreadCountersModel>> GetTasksUnreadCountersAsync(IReadOnlyCollection<Guid> taskIds);
    /// <summary>
    /// The section is Comments or Files.
    /// </summary>
    Task MarkTaskSectionViewedAsync(Guid taskId, TaskViewedSectionModel section);

    Task<IReadOnlyCollection<TaskFileDto>> GetTaskFilesAsync(Guid taskId);
    /// <summary>
    /// By default the file is attached as type "Attachment", with no description and not required.
    /// </summary>
    Task<bool> AttachFileToTaskAsync(Guid taskId, Guid fileId, string attachmentType = "Attachment", string? description = null, bool isRequired = false);
    Task<bool> DetachFileFromTaskAsync(Guid taskId, Guid fileId);
}
