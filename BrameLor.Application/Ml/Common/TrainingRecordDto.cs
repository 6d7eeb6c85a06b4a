/*
 * Read-only shape of one labelled training example; the training data handler copies it field by
 * field from a stored record.
 */
namespace BrameLor.Application.Ml.Common;

public record TrainingRecordDto
{
    public required string Subject { get; init; }
    public required string SenderEmail { get; init; }
    public required string SenderDomain { get; init; }
    public string? BodyPreview { get; init; }
    public required string Label { get; init; }
    public string? LabelDisplayName { get; init; }
    public DateTime CreatedAt { get; init; }
}
