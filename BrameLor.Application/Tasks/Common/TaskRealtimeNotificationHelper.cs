using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Common;

/// <summary>
/// Вспомогательный класс для отправки realtime-уведомлений о событиях в задачах и проектах.
///
/// Получатели:
/// - Участники проекта (ProjectMembers) и руководитель проекта
/// - Создатель задачи, назначенный, исполнители и аудиторы задачи
/// </summary>
public static class TaskRealtimeNotificationHelper
{
    /// <summary>
    /// Определяет пользователей-получателей событий для задачи и её проекта.
    /// </summary>
    public static async Task<HashSet<long>> GetRecipientUserIdsAsync(
        IApplicationDbContext context,
        Guid projectId,
        Guid taskId,
        CancellationToken cancellationToken)
    {
        // A set, so a user holding several roles gets one notice, e.g. a member who is also an
        // auditor appears once.
        var targetUserIds = new HashSet<long>();

        // 1. Всегда добавляем участников проекта
        var projectMemberIds = await context.ProjectMembers
            .AsNoTracking()
            .Where(m => m.ProjectId == projectId)
            .Select(m => m.UserId)
            .ToListAsync(cancellationToken);
        targetUserIds.UnionWith(projectMemberIds);

        // 1.1 Всегда добавляем руководителя проекта
        var projectManager = await context.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == projectId, cancellationToken);
        // A missing project adds no manager but does not stop the lookup; the task roles are still
        // gathered.
        if (projectManager != null)
        {
            targetUserIds.Add(projectManager.ManagerId);
        }

        // 2. Получаем информацию о задаче
        var task = await context.Tasks
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == taskId, cancellationToken);

        // A missing task still yields project members and any assignee or auditor rows left for
        // its id.
        if (task != null)
        {
            // Всегда добавляем создателя задачи
            targetUserIds.Add(task.CreatedById);

            // Всегда добавляем назначенного
            if (task.AssigneeId.HasValue)
            {
                // The legacy assignee is added in addition to the assignee rows, so it is covered
                // even when no rows exist for it.
                targetUserIds.Add(task.AssigneeId.Value);
            }
        }

        // 3. Всегда добавляем исполнителей и аудиторов задачи
        var assigneeIds = await context.TaskAssignees
            .AsNoTracking()
            .Where(a => a.TaskId == taskId)
            .Select(a => a.UserId)
            .ToListAsync(cancellationToken);
        targetUserIds.UnionWith(assigneeIds);

        var auditorIds = await context.TaskAuditors
            .AsNoTracking()
            .Where(a => a.TaskId == taskId)
            .Select(a => a.UserId)
            .ToListAsync(cancellationToken);
        targetUserIds.UnionWith(auditorIds);

        return targetUserIds;
    }

    /// <summary>
    /// Возвращает общее количество файлов в задаче
    /// </summary>
    public static async Task<int> GetTotalFilesCountAsync(
        IApplicationDbContext context,
        Guid taskId,
        CancellationToken cancellationToken)
    {
        // Counts every attachment row of the task; a task with none gives zero.
        return await context.TaskFiles
            .AsNoTracking()
            .CountAsync(tf => tf.TaskId == taskId, cancellationToken);
    }
}
