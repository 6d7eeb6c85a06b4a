/*
 * Finds the active model metadata row through the application database context and copies its
 * fields into a DTO. Returns null when no row is active.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Ml.Queries.GetModelMetadata;

public class GetModelMetadataQueryHandler(IApplicationDbContext context) : IRequestHandler<GetModelMetadataQuery, Common.ModelMetadataDto?>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Common.ModelMetadataDto?> Handle(GetModelMetadataQuery request, CancellationToken cancellationToken)
    {
        // The IsActive filter runs in the database, and FirstOrDefaultAsync yields null rather
        // than throwing when nothing matches.
        var metadata = await _context.MlModelMetadata
            .Where(m => m.IsActive)
            .FirstOrDefaultAsync(cancellationToken);

        // Null goes straight to the caller instead of an empty DTO, since ModelHash is required.
        if (metadata == null)
            return null;

        return new Common.ModelMetadataDto
        {
            Id = metadata.Id,
            TrainingRecordCount = metadata.TrainingRecordCount,
            TrainedAt = metadata.TrainedAt,
            LatestTrainingDataDate = metadata.LatestTrainingDataDate,
            ModelHash = metadata.ModelHash,
            ModelSizeBytes = metadata.ModelSizeBytes
        };
    }
}
