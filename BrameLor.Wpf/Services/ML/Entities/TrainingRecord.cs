namespace BrameLor.Wpf.Services.ML.Entities;

/// <summary>
/// One mail the user classified, kept in the local SQLite store to train the classifier and to be
/// sent to the server.
/// </summary>
public class TrainingRecord
{
    public int Id { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string SenderEmail { get; set; } = string.Empty;
    public string SenderDomain { get; set; } = string.Empty;
    public string BodyPreview { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string LabelDisplayName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsSyncedToServer { get; set; }
}
