/*
 * Builds the current user's task-list widget. It reads the user id and returns an empty list when
 * there is no user or no task status rows. It then logs several diagnostic counts and listings
 * before running the real query. That query takes tasks assigned to the user, puts dated ones
 * before undated ones ordered by nearest deadline, caps them at the requested count and projects
 * each to a DTO.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Dashboard.Queries;

public class GetTaskListWidgetQueryHandler : IRequestHandler<GetTaskListWidgetQuery, IEnumerable<TaskListItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetTaskListWidgetQueryHandler> _logger;

    public GetTaskListWidgetQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetTaskListWidgetQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<IEnumerable<TaskListItemDto>> Handle(GetTaskListWidgetQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            _logger.LogDebug("GetTaskListWidget - UserId = {UserId}", userId);

            // Without a user id there is nothing to filter tasks by, so the handler returns at
            // once and runs no task query.
            if (!userId.HasValue)
            {
                _logger.LogWarning("GetTaskListWidget - UserId is null, returning empty list");
                return Enumerable.Empty<TaskListItemDto>();
            }

            // Проверяем наличие статусов задач
            var hasCompletedTasks = await _context.TaskStatuses
                .AnyAsync(cancellationToken);

            _logger.LogDebug("GetTaskListWidget - HasStatuses = {HasStatuses}", hasCompletedTasks);

            // The flag is true when any status row exists, whatever that status is. With an empty
            // status table the widget stays empty even if the user has tasks.
            if (!hasCompletedTasks)
            {
                _logger.LogWarning("GetTaskListWidget - No statuses found, returning empty list");
                return Enumerable.Empty<TaskListItemDto>();
            }

            // Сначала проверим общее количество задач в базе
            var totalTasksCount = await _context.Tasks.CountAsync(cancellationToken);
            // These counts and the two listings below only feed debug logs and do not change the
            // result. Their queries still run on every call, whatever the log level.
            _logger.LogDebug("GetTaskListWidget - Total tasks in DB = {TotalTasks}", totalTasksCount);

            // Проверим, сколько задач у конкретного пользователя
            var userTasksCount = await _context.Tasks
                .CountAsync(t => t.AssigneeId == userId.Value, cancellationToken);
            _logger.LogDebug("GetTaskListWidget - User tasks count = {UserTasks}", userTasksCount);

            // Проверим все задачи с AssigneeId
            var allTasksWithAssignee = await _context.Tasks
                .Select(t => new { t.Id, t.Title, t.AssigneeId })
                .ToListAsync(cancellationToken);
            // Reads id, title and assignee of every task in the table, not just the user's, and
            // joins them into one string such as "Id=1, Title=A, AssigneeId=5; Id=2, ...".
            _logger.LogDebug("GetTaskListWidget - All tasks info: {TasksInfo}", 
                string.Join("; ", allTasksWithAssignee.Select(t => $"Id={t.Id}, Title={t.Title}, AssigneeId={t.AssigneeId}")));

            // Проверим задачи пользователя с деталями
            var userTasks = await _context.Tasks
                .Where(t => t.AssigneeId == userId.Value)
                .Select(t => new { t.Id, t.Title, t.AssigneeId, t.StatusId })
                .ToListAsync(cancellationToken);
            _logger.LogDebug("GetTaskListWidget - User tasks info: {UserTasksInfo}", 
                string.Join("; ", userTasks.Select(t => $"Id={t.Id}, Title={t.Title}, AssigneeId={t.AssigneeId}, StatusId={t.StatusId}")));

            // Получаем задачи пользователя, отсортированные в соответствии с требованиями:
            // 1. Сначала задачи с дедлайном (сортировка по дедлайну: 1-е число - первое место, ..., последнее число - последнее место)
            // 2. Затем задачи без дедлайна
            var tasks = await _context.Tasks
                .Include(t => t.Status)
                .Include(t => t.Assignee)
                .Where(t => t.AssigneeId == userId.Value)
                .OrderBy(t => t.DeadlineAt.HasValue ? 0 : 1) // Задачи с дедлайном идут первыми
                .ThenBy(t => t.DeadlineAt) // Сортируем по дедлайну (ближайшие дедлайны первыми)
                .Take(request.Count)
                .Select(t => new TaskListItemDto(
                    t.Id,
                    t.Title,
                    t.Status != null ? t.Status.Name : "Не определен",
                    t.Assignee != null ? t.Assignee.FullName : null))
                .ToListAsync(cancellationToken);

            // The list holds at most request.Count tasks. For example, with deadlines on the 10th,
            // on the 3rd and none, and Count 2, the order is 3rd, 10th, undated, and the undated
            // task is cut. A missing status becomes the fixed placeholder name, and a missing
            // assignee becomes a null name.
            _logger.LogDebug("GetTaskListWidget - Returning {TaskCount} tasks", tasks.Count);
            foreach (var task in tasks)
            {
                _logger.LogDebug("GetTaskListWidget - Task: Id={TaskId}, Title={TaskTitle}, Status={TaskStatus}, Assignee={TaskAssignee}",
                    task.Id, task.Title, task.StatusName, task.AssigneeName);
            }

            return tasks;
        }
        catch (Exception ex)
        {
            // Any exception, including an OperationCanceledException from the token, ends here as
            // a logged error and an empty list. To callers, a failed query looks the same as a
            // user with no tasks.
            _logger.LogError(ex, "Ошибка при получении списка задач");
            return Enumerable.Empty<TaskListItemDto>();
        }
    }
}
