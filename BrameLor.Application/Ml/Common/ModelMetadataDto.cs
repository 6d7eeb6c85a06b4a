/*
 * Read-only snapshot of one stored model's training facts, which the metadata query handler fills
 * from the active row.
 */
namespace BrameLor.Application.Ml.Common;

public record ModelMetadataDto
{
    public long Id { get; init; }
    public int TrainingRecordCount { get; init; }
    public DateTime TrainedAt { get; init; }
    public DateTime LatestTrainingDataDate { get; init; }
    public required string ModelHash { get; init; }
    public long ModelSizeBytes { get; init; }
}
