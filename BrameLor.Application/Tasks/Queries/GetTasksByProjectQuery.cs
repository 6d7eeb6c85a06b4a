/*
 * Returns a project's tasks for the current user, who must be signed in. Access comes from the
 * project permission "Просмотр задач". Without it, the user must audit at least one task in the
 * project, or ForbiddenAccessException is thrown. In that fallback case the list is cut down to
 * the tasks they audit. Each task is projected to TaskDto in the database query, and CanDelete is
 * then set in memory from authorship or the project permission "Удаление задач".
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Tasks.Queries;

/// <summary>
/// Запрос на получение задач проекта
/// </summary>
public record GetTasksByProjectQuery(Guid ProjectId) : IRequest<IEnumerable<TaskDto>>;

public class GetTasksByProjectQueryHandler : IRequestHandler<GetTasksByProjectQuery, IEnumerable<TaskDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;

    public GetTasksByProjectQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task<IEnumerable<TaskDto>> Handle(GetTasksByProjectQuery request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        if (!currentUserId.HasValue)
            throw new UnauthorizedAccessException("User not authorized");

        // Пользователь аутентифицирован, фильтруем задачи по доступу
        var hasProjectAccess = true;
        if (currentUserId.HasValue)
        {
            hasProjectAccess = await _projectAuthorizationService.HasPermissionAsync(
                currentUserId.Value, request.ProjectId, "Просмотр задач", cancellationToken);

            if (!hasProjectAccess)
            {
                // This fallback only asks whether the user audits any task in this project, not
                // which one; the task list itself is narrowed further down.
                var hasTaskAuditorAccess = await _context.TaskAuditors
                    .AsNoTracking()
                    .AnyAsync(a => a.UserId == currentUserId.Value && a.Task.ProjectId == request.ProjectId, cancellationToken);

                if (!hasTaskAuditorAccess)
                {
                    throw new ForbiddenAccessException();
                }
            }
        }

        var query = _context.Tasks
            .AsNoTracking()
            .Where(t => t.ProjectId == request.ProjectId);

        // Runs only when the project permission was denied but the auditor check passed. For
        // example, an auditor of 2 of the project's 10 tasks gets just those 2.
        if (currentUserId.HasValue && !hasProjectAccess)
        {
            // Если пользователь аутентифицирован и нет доступа ко всему проекту, 
            // показываем только задачи, где он аудитор
            query = query.Where(t =>
                t.Auditors.Any(a => a.UserId == currentUserId.Value));
        }

        // The projection fills the flag arguments with fixed values; CanDelete is replaced
        // afterwards by the with expression below.
        var tasks = await query
            .Select(t => new TaskDto(
                t.Id,
                t.ProjectId,
                t.ReadableId,
                t.Title,
                t.Description,
                t.StatusId,
                t.PriorityId,
                t.AssigneeId,
                t.Assignees.Select(a => a.UserId).ToList(),
                t.DeadlineAt,
                t.Auditors.Select(a => a.UserId).ToList(),
                t.CreatedById,
                t.CreatedBy != null ? t.CreatedBy.FullName : null,
                false,
                null,
                false,
                false))
            .ToListAsync(cancellationToken);

        // An empty list returns early and skips the second permission lookup.
        if (!currentUserId.HasValue || tasks.Count == 0)
        {
            return tasks;
        }

        // One permission lookup for the whole project, reused for every task below.
        var hasProjectDelete = await _projectAuthorizationService.HasPermissionAsync(
            currentUserId.Value, request.ProjectId, "Удаление задач", cancellationToken);

        // A task created by someone else is deletable only when the user holds "Удаление задач" in
        // this project.
        return tasks.Select(t => t with
        {
            CanDelete = t.CreatedById == currentUserId.Value || hasProjectDelete
        }).ToList();
    }
}
