/*
 * Answers the count request by counting every training record row, with no filter, the same figure
 * the paged handler reports as TotalCount.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Ml.Queries.GetTrainingDataCount;

public class GetTrainingDataCountQueryHandler(IApplicationDbContext context) : IRequestHandler<GetTrainingDataCountQuery, int>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<int> Handle(GetTrainingDataCountQuery request, CancellationToken cancellationToken)
    {
        return await _context.MlTrainingRecords.CountAsync(cancellationToken);
    }
}
