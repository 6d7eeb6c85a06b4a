/*
 * Defines the query for one checklist item and its handler, which reads the item without tracking
 * and maps it to ChecklistItemDto with Mapster's name-based Adapt.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Mapster;

namespace BrameLor.Application.Tasks.Queries;

public record GetChecklistItemByIdQuery(Guid Id) : IRequest<ChecklistItemDto>;

public class GetChecklistItemByIdQueryHandler : IRequestHandler<GetChecklistItemByIdQuery, ChecklistItemDto>
{
    private IApplicationDbContext _context;
    public GetChecklistItemByIdQueryHandler (IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ChecklistItemDto> Handle(GetChecklistItemByIdQuery request, CancellationToken cancellationToken)
    {
        var item = await _context.ChecklistItems.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == request.Id, cancellationToken);

        // When no row matches, item is null and the null-conditional skips mapping, so the handler
        // returns null rather than throwing.
        var result = item?.Adapt<ChecklistItemDto>();
        return (result);
    }
}
