using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

/// <summary>
/// Счётчики вкладок задач для текущего пользователя: файлы и комментарии (всего и непрочитанные
/// после отметки <see cref="Commands.MarkTaskSectionViewedCommand"/>), пункты чек-листов.
/// </summary>
public sealed record GetTasksUnreadCountersQuery(IReadOnlyCollection<Guid> TaskIds) : IRequest<IReadOnlyCollection<TaskUnreadCountersDto>>;

/// <summary>
/// Only tasks the user may view are counted; the others (and unknown ids) are left out. A file or
/// comment is unread when someone else added it after the user last viewed that section, or at
/// all when the section was never viewed.
/// </summary>
public sealed class GetTasksUnreadCountersQueryHandler
    : IRequestHandler<GetTasksUnreadCountersQuery, IReadOnlyCollection<TaskUnreadCountersDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;

    public GetTasksUnreadCountersQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
    }

    public async Task<IReadOnlyCollection<TaskUnreadCountersDto>> Handle(GetTasksUnreadCountersQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

        var taskIds = new List<Guid>();
        foreach (var taskId in request.TaskIds.Distinct())
        {
            if (await _taskAuthorizationService.HasPermissionForTaskAsync(userId, taskId, "Просмотр задач", cancellationToken))
                taskIds.Add(taskId);
        }

        if (taskIds.Count == 0)
            return Array.Empty<TaskUnreadCountersDto>();

        var viewStates = await _context.TaskViewStates.AsNoTracking()
            .Where(s => s.UserId == userId && taskIds.Contains(s.TaskId))
            .ToDictionaryAsync(s => s.TaskId, cancellationToken);
        var files = await _context.TaskFiles.AsNoTracking()
            .Where(f => taskIds.Contains(f.TaskId))
            .Select(f => new { f.TaskId, f.AttachedAt, f.AttachedById })
            .ToListAsync(cancellationToken);
        var comments = await _context.Comments.AsNoTracking()
            .Where(c => taskIds.Contains(c.TaskId))
            .Select(c => new { c.TaskId, c.CreatedAt, c.AuthorId })
            .ToListAsync(cancellationToken);
        var checklistItems = await _context.ChecklistItems.AsNoTracking()
            .Where(i => taskIds.Contains(i.Checklist.TaskId))
            .Select(i => new { i.Checklist.TaskId, i.IsCompleted })
            .ToListAsync(cancellationToken);

        return taskIds.Select(taskId =>
        {
            var state = viewStates.GetValueOrDefault(taskId);
            var taskFiles = files.Where(f => f.TaskId == taskId).ToList();
            var taskComments = comments.Where(c => c.TaskId == taskId).ToList();
            var items = checklistItems.Where(i => i.TaskId == taskId).ToList();
            return new TaskUnreadCountersDto(
                taskId,
                taskFiles.Count,
                taskFiles.Count(f => f.AttachedById != userId && (state?.LastSeenFilesAt == null || f.AttachedAt > state.LastSeenFilesAt)),
                taskComments.Count,
                taskComments.Count(c => c.AuthorId != userId && (state?.LastSeenCommentsAt == null || c.CreatedAt > state.LastSeenCommentsAt)),
                items.Count,
                items.Count(i => i.IsCompleted));
        }).ToList();
    }
}
