/*
 * Returns every priority as a PriorityDto sorted by Id, so repeated calls give the same order.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

public class GetPrioritiesQueryHandler : IRequestHandler<GetPrioritiesQuery, IEnumerable<PriorityDto>>
{
    private IApplicationDbContext _context;
    public GetPrioritiesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<PriorityDto>> Handle(GetPrioritiesQuery request, CancellationToken cancellationToken)
    {
        // Projecting to PriorityDto reads only Id and Name and materialises no entities, so
        // nothing is tracked even without AsNoTracking.
        return await _context.Priorities.OrderBy(p => p.Id)
            .Select(p => new PriorityDto(p.Id, p.Name)).ToListAsync(cancellationToken);
    }
}
