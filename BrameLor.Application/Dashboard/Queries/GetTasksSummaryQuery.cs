/*
 * Counts one project's tasks in three statuses, each as a separate query over a shared project
 * filter, and returns the three numbers.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Tasks.Common;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

/// <summary>
/// ProjectId selects the only project whose tasks are counted.
/// </summary>
public record GetTasksSummaryQuery(Guid ProjectId) : IRequest<TasksSummaryDto>;

public class GetTasksSummaryQueryHandler : IRequestHandler<GetTasksSummaryQuery, TasksSummaryDto>
{
    private IApplicationDbContext _context;

    public GetTasksSummaryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<TasksSummaryDto> Handle(GetTasksSummaryQuery request, CancellationToken cancellationToken)
    {
        var tasks = _context.Tasks.AsNoTracking()
            .Where(t => t.ProjectId == request.ProjectId);

        // Status names must equal the TaskStatusNames constants exactly; tasks in any other status
        // fall into none of the three totals.
        int toDoCount = await tasks.CountAsync(t => t.Status.Name == TaskStatusNames.New, cancellationToken);
        int inProgressCount = await tasks.CountAsync(t => t.Status.Name == TaskStatusNames.InProgress, cancellationToken);
        int reviewCount = await tasks.CountAsync(t => t.Status.Name == TaskStatusNames.OnReview, cancellationToken);

        return new TasksSummaryDto(toDoCount, inProgressCount, reviewCount);
    }
}
