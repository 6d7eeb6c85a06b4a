namespace BrameLor.Domain.Entities;

/// <summary>
/// An uploaded mail classifier model and what it was trained on.
/// </summary>
public class MlModelMetadata
{
    public long Id { get; set; }

    public bool IsActive { get; set; }

    public int TrainingRecordCount { get; set; }

    public DateTime LatestTrainingDataDate { get; set; }

    public DateTime TrainedAt { get; set; }

    public string ModelHash { get; set; } = string.Empty;

    public long ModelSizeBytes { get; set; }

    public string FileName { get; set; } = string.Empty;

    public long UploadedByUserId { get; set; }

    public string? SourceClientId { get; set; }

    public DateTime UploadedAt { get; set; }
}
