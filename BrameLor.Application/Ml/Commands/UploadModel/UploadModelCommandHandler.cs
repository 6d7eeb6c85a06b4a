/*
 * Accepts an uploaded model only if it beats the active one, then records it and makes it active.
 * Metadata is first saved as inactive to obtain an Id. The Id and a hash prefix name the file
 * written through IMlModelStorageService. A second SaveChanges then moves the active flag from the
 * old row to the new one. A rejected upload returns null and leaves the database and storage
 * unchanged.
 */
namespace BrameLor.Application.Ml.Commands.UploadModel;

using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Ml.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public class UploadModelCommandHandler : IRequestHandler<UploadModelCommand, BrameLor.Application.Ml.Common.ModelMetadataDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly IMlModelStorageService _modelStorage;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UploadModelCommandHandler> _logger;

    public UploadModelCommandHandler(
        IApplicationDbContext context,
        IMlModelStorageService modelStorage,
        ICurrentUserService currentUserService,
        ILogger<UploadModelCommandHandler> logger)
    {
        _context = context;
        _modelStorage = modelStorage;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<BrameLor.Application.Ml.Common.ModelMetadataDto?> Handle(UploadModelCommand request, CancellationToken cancellationToken)
    {
        var currentActive = await _context.MlModelMetadata
            .Where(m => m.IsActive)
            .FirstOrDefaultAsync(cancellationToken);

        if (currentActive is not null)
        {
            // Better means more training records, or an equal count with newer latest data. For
            // example, 500 against 500 with a later date passes, while 499 against 500 fails
            // whatever the date.
            bool isBetter =
                request.TrainingRecordCount > currentActive.TrainingRecordCount ||
                (request.TrainingRecordCount == currentActive.TrainingRecordCount &&
                 request.LatestTrainingDataDate > currentActive.LatestTrainingDataDate);

            if (!isBetter)
            {
                _logger.LogWarning(
                    "ML: Отклонена загрузка модели — не лучше текущей. Новая: {NewCount} записей, {NewDate:u}. Текущая: {CurCount} записей, {CurDate:u}",
                    request.TrainingRecordCount, request.LatestTrainingDataDate,
                    currentActive.TrainingRecordCount, currentActive.LatestTrainingDataDate);

                // Null is how a caller learns the upload was rejected.
                return null;
            }
        }

        // IsActive stays false and FileName stays empty until the file is stored, so the first
        // save does not add a second active row.
        var metadata = new MlModelMetadata
        {
            TrainingRecordCount = request.TrainingRecordCount,
            TrainedAt = request.TrainedAt,
            LatestTrainingDataDate = request.LatestTrainingDataDate,
            ModelHash = request.ModelHash,
            ModelSizeBytes = request.ModelSizeBytes,
            FileName = string.Empty,
            UploadedByUserId = _currentUserService.UserId ?? 0,
            SourceClientId = request.SourceClientId,
            UploadedAt = DateTime.UtcNow,
            IsActive = false
        };

        _context.MlModelMetadata.Add(metadata);
        // The first save assigns metadata.Id, which the file name needs.
        await _context.SaveChangesAsync(cancellationToken);

        // A hash of eight or more characters is cut to its first eight; a five-character hash is
        // used whole.
        var hashPrefix = request.ModelHash.Length >= 8 ? request.ModelHash[..8] : request.ModelHash;
        // With Id 42 and prefix abcdef12, the name is model_42_abcdef12.zip. The second save
        // persists it on the tracked row.
        metadata.FileName = $"model_{metadata.Id}_{hashPrefix}.zip";
        // If writing the file throws, the inactive row from the first save remains and the
        // previous model stays active.
        await _modelStorage.SaveModelAsync(request.ModelStream, metadata.FileName, cancellationToken);

        if (currentActive is not null)
        {
            currentActive.IsActive = false;
        }

        metadata.IsActive = true;

        // This single save commits the new file name, the old row's deactivation and the new row's
        // activation together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "ML: Модель загружена на сервер. Id={Id}, Records={Count}, TrainedAt={TrainedAt:u}, Hash={Hash}",
            metadata.Id, metadata.TrainingRecordCount,
            metadata.TrainedAt, hashPrefix);

        return new BrameLor.Application.Ml.Common.ModelMetadataDto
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
