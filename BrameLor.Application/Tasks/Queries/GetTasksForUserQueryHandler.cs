using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

/// <summary>
/// Задачи текущего пользователя: где он исполнитель (в списке или основной), создатель или
/// аудитор. CanDelete, как в списке задач проекта: создатель или право «Удаление задач» в проекте.
/// </summary>
public class GetTasksForUserQueryHandler : IRequestHandler<GetTasksForUserQuery, IEnumerable<TaskDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;

    public GetTasksForUserQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task<IEnumerable<TaskDto>> Handle(GetTasksForUserQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

        var tasks = await _context.Tasks
            .AsNoTracking()
            .Where(t => t.AssigneeId == userId
                || t.CreatedById == userId
                || t.Assignees.Any(a => a.UserId == userId)
                || t.Auditors.Any(a => a.UserId == userId))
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
                t.Assignees.Select(a => new TaskAssigneeProgressDto(a.UserId, a.StartedAt, a.CompletedAt)).ToList(),
                false,
                false))
            .ToListAsync(cancellationToken);

        var deletableProjects = new HashSet<Guid>();
        foreach (var projectId in tasks.Select(t => t.ProjectId).Distinct())
        {
            if (await _projectAuthorizationService.HasPermissionAsync(userId, projectId, "Удаление задач", cancellationToken))
                deletableProjects.Add(projectId);
        }

        return tasks.Select(t => t with
        {
            CanDelete = t.CreatedById == userId || deletableProjects.Contains(t.ProjectId)
        }).ToList();
    }
}
