/*
 * Model upload request. The counts and dates are compared with the active model, and the stream
 * holds the model file to store.
 */
namespace BrameLor.Application.Ml.Commands.UploadModel;

using MediatR;

public record UploadModelCommand : IRequest<BrameLor.Application.Ml.Common.ModelMetadataDto>
{
    public int TrainingRecordCount { get; init; }
    public DateTime TrainedAt { get; init; }
    public DateTime LatestTrainingDataDate { get; init; }
    /// <summary>
    /// Its first eight characters become part of the stored file name.
    /// </summary>
    public required string ModelHash { get; init; }
    public long ModelSizeBytes { get; init; }
    public required Stream ModelStream { get; init; }
    public string? SourceClientId { get; init; }
}
