/*
 * Answers a timeline query for one project by reading its tasks and turning each into a
 * task-created event. The query runs without change tracking because the results are only
 * projected into DTOs. The number of events returned is limited to the count the request asks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Dashboard.Queries
{
    public class GetTimelineQueryHandler : IRequestHandler<GetTimelineQuery, List<TimelineEventDto>>
    {
        private readonly IApplicationDbContext _context;

        public GetTimelineQueryHandler(IApplicationDbContext context)
        {
            _context = context;
        }

        public async Task<List<TimelineEventDto>> Handle(GetTimelineQuery request, CancellationToken cancellationToken)
        {
            // Берём последние созданные задачи для указанного проекта.

            return await _context.Tasks
                .AsNoTracking()
                .Where(t => t.ProjectId == request.ProjectId)
                .OrderByDescending(t => t.ReadableId)
                .Take(request.Count)
                .Select(t => new TimelineEventDto(
                    t.CreatedAt,
                    "Создана задача",
                    $"Задача '{t.Title}' ({t.ReadableId}) была создана."))
                .ToListAsync(cancellationToken);
        }
    }
}
