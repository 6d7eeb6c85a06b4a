/*
 * Computes, for one project, how its tasks split across four named statuses. It counts the
 * project's tasks, has the database group them by status name, then picks the four known names
 * from that small in-memory list. Each count is then turned into a percentage of the total. A
 * project with no tasks gets an empty result.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Tasks.Common;

namespace BrameLor.Application.Dashboard.Queries;

public class GetProjectOverviewQueryHandler : IRequestHandler<GetProjectOverviewQuery, ProjectOverviewDto>
{
    private IApplicationDbContext _context;
    
    public GetProjectOverviewQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<ProjectOverviewDto> Handle(GetProjectOverviewQuery request, CancellationToken cancellationToken)
    {
        var query = _context.Tasks.AsNoTracking().Where(t => t.ProjectId == request.ProjectId);
        var total = await query.CountAsync(cancellationToken);
        
        // Returning here also keeps the divisions below from running with a zero total, which
        // would give NaN percentages.
        if (total == 0)
        {
            return new ProjectOverviewDto();
        }
        
        var counts = await query
            .GroupBy(t => t.Status.Name)
            .Select(g => new
            {
                StatusName = g.Key,
                Count = g.Count()
            })
            .ToListAsync(cancellationToken);

        // A status missing from the grouped list yields 0. Statuses outside these four still count
        // toward the total but land in no bucket, so the four percentages can sum below 100.
        int todoCount = counts.FirstOrDefault(sc => sc.StatusName == TaskStatusNames.New)?.Count ?? 0;
        int inProgressCount = counts.FirstOrDefault(sc => sc.StatusName == TaskStatusNames.InProgress)?.Count ?? 0;
        int reviewCount = counts.FirstOrDefault(sc => sc.StatusName == TaskStatusNames.OnReview)?.Count ?? 0;
        int doneCount = counts.FirstOrDefault(sc => sc.StatusName == TaskStatusNames.Completed)?.Count ?? 0;

        return new ProjectOverviewDto() {
            ToDo = new() {
                Count = todoCount,
                Percentage = Math.Round((double) todoCount / total * 100, 2)
            },
            InProgress = new() {
                Count = inProgressCount,
                Percentage = Math.Round((double) inProgressCount / total * 100, 2)
            },
            Review = new() {
                Count = reviewCount,
                Percentage = Math.Round((double) reviewCount / total * 100, 2)
            },
            Done = new() {
                Count = doneCount,
                Percentage = Math.Round((double) doneCount / total * 100, 2)
            }
        };
    }
}
