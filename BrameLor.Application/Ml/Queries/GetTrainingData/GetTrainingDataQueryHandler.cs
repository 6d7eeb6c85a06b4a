/*
 * Returns one page of training records, newest first, optionally limited to those created after a
 * given date, along with a count of all stored records. Filtering, ordering and paging become one
 * database query whose rows are projected straight into DTOs.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Ml.Queries.GetTrainingData;

public class GetTrainingDataQueryHandler(IApplicationDbContext context) : IRequestHandler<GetTrainingDataQuery, GetTrainingDataResult>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<GetTrainingDataResult> Handle(GetTrainingDataQuery request, CancellationToken cancellationToken)
    {
        // Counts the whole table before the date filter, so it can exceed the matching rows; with
        // 500 stored and 40 after AfterDate, TotalCount is still 500.
        var totalCount = await _context.MlTrainingRecords.CountAsync(cancellationToken);

        var query = _context.MlTrainingRecords.AsQueryable();

        // The comparison is strict, so a record created exactly at AfterDate is left out.
        if (request.AfterDate.HasValue)
            query = query.Where(r => r.CreatedAt > request.AfterDate.Value);

        // Skip runs before Take on the descending order, so Offset 20 with Limit 10 gives the 21st
        // to 30th newest matching records.
        var records = await query
            .OrderByDescending(r => r.CreatedAt)
            .Skip(request.Offset)
            .Take(request.Limit)
            .Select(r => new Common.TrainingRecordDto
            {
                Subject = r.Subject,
                SenderEmail = r.SenderEmail,
                SenderDomain = r.SenderDomain,
                BodyPreview = r.BodyPreview,
                Label = r.Label,
                LabelDisplayName = r.LabelDisplayName,
                CreatedAt = r.CreatedAt
            })
            .ToArrayAsync(cancellationToken);

        return new GetTrainingDataResult
        {
            Records = records,
            TotalCount = totalCount
        };
    }
}
