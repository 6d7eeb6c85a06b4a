namespace BrameLor.Domain.Entities;

/// <summary>
/// One labelled mail sample for the mail classifier.
/// </summary>
public class MlTrainingRecord
{
    public long Id { get; set; }

    public string Subject { get; set; } = string.Empty;

    public string SenderEmail { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// SenderDomain is stored beside SenderEmail rather than computed from it.
    /// </summary>
    public string SenderDomain { get; set; } = string.Empty;

    public string? BodyPreview { get; set; }

    /// <summary>
    /// Label is required; LabelDisplayName may be null.
    /// </summary>
    public string? LabelDisplayName { get; set; }

    public long? SubmittedByUserId { get; set; }

    public string? SourceClientId { get; set; }
}
