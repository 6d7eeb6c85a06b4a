/*
 * Builds the current user's task timeline: tasks the user is assigned to, created or audits,
 * projected to TaskTimelineItemDto with their created and deadline dates.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

public sealed class GetMyTasksTimelineQueryHandler
    : IRequestHandler<GetMyTasksTimelineQuery, IReadOnlyCollection<TaskTimelineItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetMyTasksTimelineQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<IReadOnlyCollection<TaskTimelineItemDto>> Handle(GetMyTasksTimelineQuery request, CancellationToken cancellationToken)
    {
        // Without an authenticated user id there is nothing to match, so an empty array is
        // returned and the database is not queried.
        if (!_currentUserService.UserId.HasValue)
        {
            return Array.Empty<TaskTimelineItemDto>();
        }

        var currentUserId = _currentUserService.UserId.Value;

        return await _context.Tasks
            .AsNoTracking()
            .Where(task =>
                task.AssigneeId == currentUserId
                || task.CreatedById == currentUserId
                || task.Auditors.Any(a => a.UserId == currentUserId))
            .Select(task => new TaskTimelineItemDto(
                task.Id,
                task.ProjectId,
                task.Title,
                task.StatusId,
                task.PriorityId,
                task.CreatedAt,
                task.DeadlineAt))
            .ToListAsync(cancellationToken);
    }
}
