/*
 * Gathers dashboard figures for projects: the total count, the non-archived count, non-archived
 * projects that still hold unfinished work, and project creations per day over the last week. Each
 * figure comes from its own count query, and the queries run one after another on the shared
 * context.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

public class GetProjectsStatisticsQuery : IRequest<ProjectsStatisticsDto>
{
    
}

public class GetProjectsStatisticsQueryHandler : IRequestHandler<GetProjectsStatisticsQuery, ProjectsStatisticsDto>
{
    private readonly IApplicationDbContext _context;

    public GetProjectsStatisticsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ProjectsStatisticsDto> Handle(GetProjectsStatisticsQuery request, CancellationToken cancellationToken)
    {
        var totalProjects = await _context.Projects.CountAsync(cancellationToken);
        var onGoingProjects = await _context.Projects.CountAsync(p => p.IsArchived == false, cancellationToken);
        // A project counts as unfinished when it has no tasks, or when any of its tasks has no
        // status or a status whose lowercased name contains none of the three fragments below.
        var unfinishedProjects = await _context.Projects
            .Where(p => p.IsArchived == false)
            .CountAsync(p => p.Tasks.Any() == false ||
                             p.Tasks.Any(t => 
                                 t.Status == null || 
                                 (!t.Status.Name.ToLower().Contains("заверш") && 
                                  !t.Status.Name.ToLower().Contains("done") && 
                                  !t.Status.Name.ToLower().Contains("complete"))), cancellationToken);
        
        return new ProjectsStatisticsDto
        {
            TotalProjects = totalProjects,
            OnGoingProjects = onGoingProjects,
            UnfinishedProjects = unfinishedProjects,
            DailyProjectCounts = await GetLastWeekProjectCounts(cancellationToken)
        };
    }

    private async Task<List<int>> GetLastWeekProjectCounts(CancellationToken cancellationToken)
    {
        var counts = new List<int>();
        var today = DateTime.UtcNow.Date;

        // Walks from six days ago up to today, so the list holds seven counts, oldest first: index
        // 0 is six days back and index 6 is today in UTC.
        for (int i = 6; i >= 0; i--)
        {
            var date = today.AddDays(-i);
            var count = await _context.Projects.CountAsync(p => p.CreatedAt.Date == date, cancellationToken);
            counts.Add(count);
        }
        return counts;
    }
}
