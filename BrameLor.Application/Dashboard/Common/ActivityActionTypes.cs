/*
 * Holds the snake_case string codes that identify task activity log entries, grouped by VFS,
 * comments, checklists, files, status, assignees and task lifecycle.
 */
namespace BrameLor.Application.Dashboard.Common;

/// <summary>Типы записей журнала задачи (DTO alerts-activity и связанные вкладки).</summary>
public static class ActivityActionTypes
{
    /// <summary>
    /// VFS codes pair added and deleted separately for files and for folders.
    /// </summary>
    public const string VfsFilesAdded = "vfs_files_added";
    public const string VfsFilesDeleted = "vfs_files_deleted";
    public const string VfsFoldersAdded = "vfs_folders_added";
    public const string VfsFoldersDeleted = "vfs_folders_deleted";
    public const string CommentAdded = "comment_added";
    public const string ChecklistCreated = "checklist_created";
    public const string ChecklistRenamed = "checklist_renamed";
    public const string ChecklistDeleted = "checklist_deleted";
    /// <summary>
    /// Item-level checklist codes are separate from the checklist-level ones above.
    /// </summary>
    public const string ChecklistItemAdded = "checklist_item_added";
    public const string ChecklistItemUpdated = "checklist_item_updated";
    public const string ChecklistItemDeleted = "checklist_item_deleted";
    public const string FileAttached = "file_attached";
    public const string FileDetached = "file_detached";
    public const string StatusChanged = "status_changed";
    public const string PriorityChanged = "priority_changed";
    /// <summary>
    /// Assignee codes cover membership changes and per-assignee completion toggles.
    /// </summary>
    public const string AssigneeAdded = "assignee_added";
    public const string AssigneeRemoved = "assignee_removed";
    public const string AssigneeCompleted = "assignee_completed";
    public const string AssigneeUncompleted = "assignee_uncompleted";
    public const string TaskFieldChanged = "task_field_changed";
    /// <summary>
    /// Consumers compare these values as strings, so changing one changes what every user of the
    /// constant emits or matches.
    /// </summary>
    public const string TaskCreated = "task_created";
    public const string TaskDeleted = "task_deleted";
    public const string TaskUpdated = "task_updated";
}
