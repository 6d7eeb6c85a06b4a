/*
 * Builds activity-history rows for a task and stages them on the shared database context without
 * saving, so they persist with whatever save the caller performs next. Every public writer funnels
 * into Add, which serializes an anonymous payload to JSON in ChangeDescription alongside a display
 * action type and a timestamp. WriteUpdateDiffAsync compares old values the caller captured before
 * mutating against the task's current state, resolving status and priority names through lookups.
 * It delegates assignee changes to WriteAssigneeDiffAsync, which groups additions and removals
 * into at most two rows. The checklist, comment and completion writers each add exactly one row.
 */
using System.Text.Json;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using TaskEntity = BrameLor.Domain.Entities.Task;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Пишет записи в таблицу <c>task_activity</c> в стиле Yandex Tracker.
/// Вызывается из обработчиков после мутаций задачи — в той же транзакции,
/// поэтому либо оба изменения (данные + запись в историю) попадают в БД, либо ни одно.
/// </summary>
public static class TaskActivityWriter
{
    /// <summary>
    /// Сколько имён конкретных пользователей (назначенных/снятых с задачи) кладём в запись
    /// активности. Остальные учитываются только в общем количестве.
    /// </summary>
    private const int BatchDisplayLimit = 3;

    /// <summary>
    /// Добавляет в контекст записи об изменениях полей задачи и её исполнителей.
    /// <paramref name="oldDeadlineAt"/> передаётся для расчёта diff. <paramref name="assigneesBefore"/> /
    /// <paramref name="assigneesAfter"/> — списки исполнителей ДО/ПОСЛЕ синхронизации в хэндлере.
    /// </summary>
    public static async Task WriteUpdateDiffAsync(
        IApplicationDbContext context,
        ITaskStatusLookup statusLookup,
        TaskEntity task,
        long userId,
        string oldTitle,
        string? oldDescription,
        long oldStatusId,
        long oldPriorityId,
        DateTime? oldDeadlineAt,
        IReadOnlyList<long> assigneesBefore,
        IReadOnlyList<long> assigneesAfter,
        IReadOnlyList<long> auditorsBefore,
        IReadOnlyList<long> auditorsAfter,
        CancellationToken cancellationToken)
    {
        // One timestamp is shared by every row this call adds, so all changes from a single update
        // carry the same CreatedAt.
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);

        // Словарь статусов из lookup; приоритеты одним запросом.
        var statusMap = await statusLookup.GetMapAsync(cancellationToken);
        // Loads every priority into an Id-to-Name map in one untracked query rather than looking
        // up the old and new ids separately.
        var priorityMap = await context.Priorities.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);

        // Название задачи и проекта кладём в каждую запись.
        var projectName = task.Project?.Name;
        // projectName above is null when the Project navigation is not loaded; both values are
        // copied into every payload so each row is readable on its own.
        var taskTitle = task.Title;

        // === Поля задачи (атомарные записи — по одной на мутацию) ===
        if (!string.Equals(oldTitle, task.Title, StringComparison.Ordinal))
        {
            // Titles compare ordinally, so a change of letter case alone still produces a row;
            // both the old and new title go into the payload.
            Add(context, task.Id, userId, "Редактирование", "task_field_changed", now,
                new { type = "task_field_changed", field = "title", from = oldTitle, to = task.Title, taskTitle, projectName });
        }

        // Null and empty descriptions count as equal, so a null-to-empty change adds nothing; the
        // payload records only that the description changed, not its text.
        if (!string.Equals(oldDescription ?? string.Empty, task.Description ?? string.Empty, StringComparison.Ordinal))
        {
            Add(context, task.Id, userId, "Редактирование", "task_field_changed", now,
                new { type = "task_field_changed", field = "description", taskTitle, projectName });
        }

        if (oldStatusId != task.StatusId)
        {
            // A status missing from the map falls back to its numeric id, e.g. status 7 with no
            // entry is shown as "7".
            var fromName = statusMap.GetValueOrDefault(oldStatusId) ?? oldStatusId.ToString();
            var toName = statusMap.GetValueOrDefault(task.StatusId) ?? task.StatusId.ToString();
            Add(context, task.Id, userId, "Смена статуса", "status_changed", now,
                new { type = "status_changed", from = fromName, to = toName, taskTitle, projectName });
        }

        if (oldPriorityId != task.PriorityId)
        {
            // Priorities not in the map fall back to their id the same way.
            var fromName = priorityMap.GetValueOrDefault(oldPriorityId) ?? oldPriorityId.ToString();
            var toName = priorityMap.GetValueOrDefault(task.PriorityId) ?? task.PriorityId.ToString();
            Add(context, task.Id, userId, "Приоритет", "priority_changed", now,
                new { type = "priority_changed", from = fromName, to = toName, taskTitle, projectName });
        }

        // diff по дате (без времени): смена только времени в пределах того же дня
        // не пишет запись в ленту.
        var oldDeadlineDate = oldDeadlineAt.HasValue ? DateTime.SpecifyKind(oldDeadlineAt.Value.Date, DateTimeKind.Unspecified) : (DateTime?)null;
        var newDeadlineDate = task.DeadlineAt.HasValue ? DateTime.SpecifyKind(task.DeadlineAt.Value.Date, DateTimeKind.Unspecified) : (DateTime?)null;
        // Only the calendar date is compared: moving a deadline from 9:00 to 18:00 on the same day
        // adds no row, while a changed date records full round-trip timestamps. Setting or
        // clearing a deadline counts as a change because null differs from any date.
        if (oldDeadlineDate != newDeadlineDate)
        {
            Add(context, task.Id, userId, "Редактирование", "task_field_changed", now,
                new { type = "task_field_changed", field = "deadline", from = oldDeadlineAt?.ToString("o"), to = task.DeadlineAt?.ToString("o"), taskTitle, projectName });
        }

        // === Исполнители (группируем в одну запись) ===
        if (assigneesBefore is not null && assigneesAfter is not null)
        {
            // Passes the shared timestamp so assignee rows match the field rows of this update.
            await WriteAssigneeDiffAsync(
                context, task.Id, userId, taskTitle, projectName, assigneesBefore, assigneesAfter, at: now, cancellationToken);
        }
    }

    /// <summary>
    /// Сравнивает два снапшота списков исполнителей и пишет в историю задачи одну запись на группу
    /// назначенных и одну — на группу снятых, а не по записи на каждого пользователя.
    /// </summary>
    public static async Task WriteAssigneeDiffAsync(
        IApplicationDbContext context,
        Guid taskId,
        long userId,
        string? taskTitle,
        string? projectName,
        IReadOnlyList<long> before,
        IReadOnlyList<long> after,
        DateTime? at = null,
        CancellationToken cancellationToken = default)
    {
        // Callers may omit at, in which case the current UTC time is used.
        var now = at ?? DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        // Sets drop duplicates and ignore order, so a reordered list with the same members yields
        // no row. Example: before [1,2], after [2,3,4] gives added {3,4} and removed {1}.
        var beforeSet = before.ToHashSet();
        var afterSet = after.ToHashSet();
        var added = afterSet.Except(beforeSet).ToList();
        var removed = beforeSet.Except(afterSet).ToList();

        // Unchanged membership means no name query and no row.
        if (added.Count == 0 && removed.Count == 0) return;

        // Имена тянем одним запросом для всех добавленных и снятых.
        var allIds = added.Concat(removed).Distinct().ToList();
        // Ids with no matching user are absent from names and appear as their numeric id in the
        // batch.
        var names = await context.Users.AsNoTracking()
            .Where(u => allIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        if (added.Count > 0)
        {
            // Added and removed users become separate rows with the same display action type, told
            // apart by the action key.
            WriteAssigneeBatch(context, taskId, userId, taskTitle, projectName, added, names, "assignee_added", "Исполнитель", now);
        }
        if (removed.Count > 0)
        {
            WriteAssigneeBatch(context, taskId, userId, taskTitle, projectName, removed, names, "assignee_removed", "Исполнитель", now);
        }
    }

    /// <summary>
    /// Пишет запись об отметке исполнителя «выполнено» или о снятии этой отметки.
    /// </summary>
    public static async Task WriteAssigneeCompletionAsync(
        IApplicationDbContext context,
        TaskEntity task,
        long assigneeUserId,
        long byUserId,
        bool isCompleted,
        CancellationToken cancellationToken)
    {
        // One query fetches both the assignee's and the actor's names; when they are the same user
        // the dictionary holds a single entry.
        var names = await context.Users.AsNoTracking()
            .Where(u => u.Id == assigneeUserId || u.Id == byUserId)
            .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        var action = isCompleted ? "assignee_completed" : "assignee_uncompleted";
        var actionType = isCompleted ? "Выполнено" : "Снята отметка";
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        // The row is attributed to the actor byUserId, while the assignee id is kept in the
        // payload alongside both names, each falling back to its id.
        Add(context, task.Id, byUserId, actionType, action, now, new
        {
            type = action,
            assigneeUserId,
            assigneeName = names.GetValueOrDefault(assigneeUserId) ?? assigneeUserId.ToString(),
            byName = names.GetValueOrDefault(byUserId) ?? byUserId.ToString(),
            taskTitle = task.Title,
            projectName = task.Project?.Name,
        });
    }

    /// <summary>
    /// Пишет запись по комментарию. actionType = "Комментарий" + ключ "comment_added" + превью
    /// содержимого для короткого snippet в ленте.
    /// </summary>
    public static void WriteCommentAdded(
        IApplicationDbContext context,
        Guid taskId,
        long userId,
        string contentPreview,
        string? taskTitle,
        string? projectName)
    {
        // The preview is stored exactly as the caller passes it.
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        Add(context, taskId, userId, "Комментарий", "comment_added", now,
            new { type = "comment_added", contentPreview, taskTitle, projectName });
    }

    /// <summary>
    /// Пишет одну запись на группу назначенных или снятых пользователей: первые
    /// <see cref="BatchDisplayLimit"/> с именами и общее количество.
    /// </summary>
    private static void WriteAssigneeBatch(
        IApplicationDbContext context,
        Guid taskId,
        long userId,
        string? taskTitle,
        string? projectName,
        List<long> userIds,
        Dictionary<long, string> names,
        string action,
        string actionType,
        DateTime now)
    {
        // Names are resolved for each id, but Take keeps only the first three in the list's
        // enumeration order; with five users the row holds three entries and totalCount 5.
        var userRefs = userIds
            .Select(id => new { id, name = names.GetValueOrDefault(id) ?? id.ToString() })
            .Take(BatchDisplayLimit)
            .ToList();
        // Unlike the other payloads this one uses an action key instead of type, and stores
        // displayLimit so readers can tell how many names were kept out of totalCount.
        Add(context, taskId, userId, actionType, action, now, new
        {
            action,            // assignee_added / assignee_removed
            taskTitle,
            projectName,
            users = userRefs,       // первые BatchDisplayLimit пользователей
            totalCount = userIds.Count,
            displayLimit = BatchDisplayLimit,
        });
    }

    // =============================================================================
    // Чек-листы
    // =============================================================================
    public static void WriteChecklistCreated(IApplicationDbContext context, Guid taskId, long userId, string checklistTitle, string taskTitle, string projectName)
    {
        // Each checklist writer stamps its own current UTC time and adds one row labelled as a
        // checklist action, differing only in the action key and payload fields.
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        Add(context, taskId, userId, "Чек-лист", "checklist_created", now,
            new { type = "checklist_created", checklistTitle, taskTitle, projectName });
    }

    public static void WriteChecklistRenamed(IApplicationDbContext context, Guid taskId, long userId, string from, string to, string taskTitle, string projectName)
    {
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        Add(context, taskId, userId, "Чек-лист", "checklist_renamed", now,
            new { type = "checklist_renamed", from, to, taskTitle, projectName });
    }

    public static void WriteChecklistDeleted(IApplicationDbContext context, Guid taskId, long userId, string checklistTitle, string taskTitle, string projectName)
    {
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        Add(context, taskId, userId, "Чек-лист", "checklist_deleted", now,
            new { type = "checklist_deleted", checklistTitle, taskTitle, projectName });
    }

    public static void WriteChecklistItemAdded(IApplicationDbContext context, Guid taskId, long userId, string checklistTitle, string itemTitle, string taskTitle, string projectName)
    {
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        Add(context, taskId, userId, "Чек-лист", "checklist_item_added", now,
            new { type = "checklist_item_added", checklistTitle, itemTitle, taskTitle, projectName });
    }

    public static void WriteChecklistItemUpdated(IApplicationDbContext context, Guid taskId, long userId, string checklistTitle, string itemTitle, bool isCompleted, string taskTitle, string projectName)
    {
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        // The payload carries isCompleted, so one action key covers both checking and unchecking
        // an item.
        Add(context, taskId, userId, "Чек-лист", "checklist_item_updated", now,
            new { type = "checklist_item_updated", checklistTitle, itemTitle, isCompleted, taskTitle, projectName });
    }

    public static void WriteChecklistItemDeleted(IApplicationDbContext context, Guid taskId, long userId, string checklistTitle, string itemTitle, string taskTitle, string projectName)
    {
        var now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        Add(context, taskId, userId, "Чек-лист", "checklist_item_deleted", now,
            new { type = "checklist_item_deleted", checklistTitle, itemTitle, taskTitle, projectName });
    }

    private static void Add(IApplicationDbContext context, Guid taskId, long userId, string actionType, string action, DateTime at, object payload)
    {
        // Only stages the entity on the context; it is written when the caller saves, which is
        // what ties the history row to the data change in one transaction. Each row gets a fresh
        // Guid.
        context.TaskActivities.Add(new TaskActivity
        {
            Id = Guid.NewGuid(),
            TaskId = taskId,
            UserId = userId,
            ActionType = actionType,
            ChangeDescription = JsonSerializer.Serialize(payload),
            CreatedAt = at,
        });
    }
}
