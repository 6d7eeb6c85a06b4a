/*
 * Lists one project's tasks for the dashboard, up to Count with a default of 10. Each task becomes
 * a TaskListItemDto carrying its status name and the assignee's full name.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

public record GetTaskListQuery(Guid ProjectId, int Count = 10) : IRequest<List<TaskListItemDto>>;

public class GetTaskListQueryHandler : IRequestHandler<GetTaskListQuery, List<TaskListItemDto>>
{
    private IApplicationDbContext _context;

    public GetTaskListQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<TaskListItemDto>> Handle(GetTaskListQuery request, CancellationToken cancellationToken)
    {
        // Sorting by ReadableId descending before Take means Count = 10 returns the ten tasks with
        // the highest ReadableId.
        return await _context.Tasks
            .Where(t => t.ProjectId == request.ProjectId)
            .Include(t => t.Status)
            .Include(t => t.Assignee)
            .OrderByDescending(t => t.ReadableId)
            .Take(request.Count)
            .Select(t => new TaskListItemDto(
                t.Id,
                t.Title,
                t.Status.Name,
                t.Assignee != null ? t.Assignee.FullName : null
            ))
            .ToListAsync(cancellationToken);
    }
}
