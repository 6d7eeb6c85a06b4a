/*
 * Builds the signed-in user's dashboard task statistics from one base query of tasks they are
 * assigned to or created. Each count and the chart run as separate database round trips over that
 * query. In-progress and closed counts match substrings of the lowercased status name. The chart
 * groups creation dates per day in one query and pads the result to seven slots in memory.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Dashboard.Common;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Dashboard.Queries;

public class GetTasksStatisticsQueryHandler : IRequestHandler<GetTasksStatisticsQuery, TasksStatisticsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetTasksStatisticsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<TasksStatisticsDto> Handle(GetTasksStatisticsQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        
        // Если пользователь не авторизован, возвращаем пустую статистику
        if (userId == null)
        {
            // The chart still holds seven zeros, so callers get one value per day, the same length
            // as on the signed-in path.
            return new TasksStatisticsDto(0, 0, 0, Enumerable.Repeat(0, 7).ToList());
        }
        
        // 1. Запрос для текущего пользователя: Поставленные и Входящие задачи
        var tasksQuery = _context.Tasks.AsNoTracking()
            .Where(t => t.AssigneeId == userId.Value || t.CreatedById == userId.Value);

        // 2. Подсчет задач
        // Все назначенные
        int assignedTasksCount = await tasksQuery.CountAsync(cancellationToken);
        
        // В работе (статус "В работе")
        int inProgressCount = await tasksQuery.CountAsync(t => 
            t.Status != null && t.Status.Name.ToLower().Contains("работ"), 
            cancellationToken);
            
        // Закрытые (статус "Завершена", "Done", "Complete")
        int closedCount = await tasksQuery.CountAsync(t => 
            t.Status != null && (
                t.Status.Name.ToLower().Contains("заверш") || 
                t.Status.Name.ToLower().Contains("done") || 
                t.Status.Name.ToLower().Contains("complete")),
            cancellationToken);
            
        // Просроченные (все задачи, кроме закрытых)
        int overdueCount = assignedTasksCount - closedCount;

        // 3. Формирование графика за последние 7 дней (от -6 до сегодня)
        var today = DateTime.UtcNow.Date;
        var rangeStart = today.AddDays(-6);

        // The range is half-open: tasks created from midnight UTC of rangeStart up to, but not
        // including, midnight after today are kept, so all of today counts.
        var dailyGroups = await tasksQuery
            .Where(t => t.CreatedAt >= rangeStart && t.CreatedAt < today.AddDays(1))
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { Day = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Days with no created tasks produce no group, which is why the loop below fills missing
        // days with zero.
        var dailyDict = dailyGroups.ToDictionary(x => x.Day, x => x.Count);

        var chartData = new List<int>(7);
        // Index 0 is the oldest day: if today is the 10th, slots run from the 4th through the
        // 10th.
        for (int i = 0; i < 7; i++)
        {
            var date = rangeStart.AddDays(i);
            chartData.Add(dailyDict.TryGetValue(date, out var count) ? count : 0);
        }

        return new TasksStatisticsDto(assignedTasksCount, inProgressCount, overdueCount, chartData);
    }
}
